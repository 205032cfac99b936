/*
 * Drives the RPC server and client end to end. A separate helper process fires a scheduled-task
 * event, progress reports carry cancellation back to the handler, and heartbeats arrive during
 * long handlers. The tests also check the error answer when nothing serves an endpoint and that an
 * endpoint has only one server at a time. Every test but the first uses a fresh endpoint name, so
 * servers left by other tests cannot answer.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Evritra.Vantage;
using Evritra.Vantage.RpcCommon;
using Evritra.VantageService.Utilities.Contract;
using Evritra.VantageService.Utilities.EventHub.EventArgs;
using Xunit;

namespace Tests
{
    public class RpcTests
    {
        /// <summary>
        /// The N format gives 32 hex digits without dashes, so each call yields a new endpoint
        /// name.
        /// </summary>
        private static string NewEndpoint() => "test." + Guid.NewGuid().ToString("N");

        [Fact]
        public void ScheduleEventActionFiresTaskTimeUpWithItsOwnPid()
        {
            var received = new List<Tuple<string, uint>>();
            // The helper executable calls this fixed endpoint, so this test cannot use
            // NewEndpoint.
            var server = new RpcServer("8EEFA2E8-D033-4A08-A484-139C0B09371D");
            // The handler gets the raw request JSON and the caller's process id. received is
            // locked because calls can arrive on server threads.
            Assert.True(server.Start((string request, out string response, uint pid) =>
            {
                lock (received)
                {
                    received.Add(Tuple.Create(request, pid));
                }
                response = new Response().ToJson();
                return true;
            }));
            try
            {
                var exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ScheduleEventAction.exe");
                // This first run passes no task name; the later single-request check shows that
                // such a run sends nothing.
                RunMono(exe);
                var child = RunMono(exe + " TaskA");

                Assert.Single(received);
                var sent = Request.FromJson(received[0].Item1);
                Assert.Equal("Evritra.Vantage.EventHub", sent.Contract);
                Assert.Equal("FireEvent", sent.Command);
                var ev = Event.FromJson(sent.Payload);
                Assert.Equal("ScheduledTaskTimeUp", ev.Name);
                Assert.Equal("TaskA", ScheduleEventArgs.FromJson(ev.EventArgs).TaskName);
                // The pid the server reports for the call equals the child's Process.Id.
                Assert.Equal((uint)child, received[0].Item2);
            }
            finally
            {
                server.Stop();
            }
        }

        [Fact]
        public void ProgressReachesClientInOrderAndCancelStopsHandler()
        {
            var endpoint = NewEndpoint();
            var answers = new List<RpcCallbackResult>();
            var server = new RpcServer(endpoint);
            // The handler reports up to five progress strings and stops as soon as the client
            // answers anything other than Continue.
            server.Start((string request, out string response, uint pid) =>
            {
                for (var i = 1; i <= 5; i++)
                {
                    var answer = RpcServer.ReportProgress(request + i);
                    answers.Add(answer);
                    if (answer != RpcCallbackResult.Continue)
                    {
                        break;
                    }
                }
                response = "done";
                return true;
            });
            try
            {
                var seen = new List<string>();
                var result = new RpcClient(endpoint).MakeRequest("item", progress =>
                {
                    seen.Add(progress);
                    // The third report returns Cancel, so the handler records Continue, Continue,
                    // Cancel and sends no fourth report. The final response still reaches the
                    // client.
                    return seen.Count == 3 ? RpcCallbackResult.Cancel : RpcCallbackResult.Continue;
                });

                Assert.Equal("done", result);
                Assert.Equal(new[] { "item1", "item2", "item3" }, seen);
                Assert.Equal(new[] { RpcCallbackResult.Continue, RpcCallbackResult.Continue, RpcCallbackResult.Cancel }, answers.ToArray());
            }
            finally
            {
                server.Stop();
            }
        }

        [Fact]
        public void HeartBeatDuringLongCallReachesClient()
        {
            var endpoint = NewEndpoint();
            var server = new RpcServer(endpoint);
            server.Start((string request, out string response, uint pid) =>
            {
                Thread.Sleep(200);
                // After 200 ms, the handler answers with a heartbeat. The client then invokes the
                // heartbeat callback once, and MakeRequest returns Continue rather than the
                // heartbeat text.
                response = RpcServer.MakeHeartBeat().ToString();
                return true;
            });
            try
            {
                var beats = 0;
                var result = new RpcClient(endpoint).MakeRequest("x", null, () =>
                {
                    beats++;
                    return RpcCallbackResult.Continue;
                });
                Assert.Equal(1, beats);
                Assert.Equal("Continue", result);
            }
            finally
            {
                server.Stop();
            }
        }

        [Fact]
        public void NoServerAnswers1722AndServedEndpointRefusesSecondServer()
        {
            var endpoint = NewEndpoint();
            // With no server, MakeRequest returns a Response JSON carrying error code 1722 instead
            // of throwing.
            Assert.Equal(1722, Response.FromJson(new RpcClient(endpoint).MakeRequest("x")).ErrorCode);

            var first = new RpcServer(endpoint);
            Assert.True(first.Start((string request, out string response, uint pid) => { response = request; return true; }));
            try
            {
                // A second server on an endpoint that is already served fails to start, and the
                // first keeps answering.
                Assert.False(new RpcServer(endpoint).Start((string request, out string response, uint pid) => { response = null; return true; }));
                Assert.Equal("echo", new RpcClient(endpoint).MakeRequest("echo"));
            }
            finally
            {
                first.Stop();
            }
            // After Stop the endpoint can be served again; the 200 ms pause gives the release time
            // to finish before the new server starts.
            Thread.Sleep(200);
            var again = new RpcServer(endpoint);
            Assert.True(again.Start((string request, out string response, uint pid) => { response = "again"; return true; }));
            Assert.Equal("again", new RpcClient(endpoint).MakeRequest("x"));
            again.Stop();
        }

        /// <summary>
        /// Runs the argument string under mono, fails the test if the process has not exited within
        /// 20 seconds, and returns its pid so callers can match it against what the server reports.
        /// </summary>
        private static int RunMono(string arguments)
        {
            using (var process = Process.Start(new ProcessStartInfo("mono", arguments) { UseShellExecute = false }))
            {
                Assert.True(process.WaitForExit(20000));
                return process.Id;
            }
        }
    }
}
