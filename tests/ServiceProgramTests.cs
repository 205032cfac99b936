/*
 * Drives the service end to end. Each test launches the service stub with its ProgramData and run
 * folders redirected into fresh temporary folders, then waits until the RPC endpoint answers a
 * ping. It exercises the service over RPC and stops it in a finally block with the same two
 * folders. Call wraps every request as a Request in JSON and parses the reply as a Response, and
 * the ping helpers build on it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Evritra.Vantage;
using Evritra.Vantage.RpcCommon;
using Evritra.VantageService.Utilities.Contract;
using Evritra.VantageService.Utilities.TelemetryClient;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests
{
    public class ServiceProgramTests
    {
        private const string Endpoint = "8EEFA2E8-D033-4A08-A484-139C0B09371D";

        /// <summary>
        /// Runs the stub with a single command, pointing the ProgramData and EVRITRA_RUN
        /// environment variables at the given folders; it waits at most 30 seconds and does not
        /// look at the exit code.
        /// </summary>
        private static void RunService(string command, string programData, string runFolder)
        {
            // Process.Start accepts custom environment variables only when UseShellExecute is
            // false.
            var info = new ProcessStartInfo(Service.RepositoryPath("stubs/service"), command) { UseShellExecute = false };
            info.EnvironmentVariables["ProgramData"] = programData;
            info.EnvironmentVariables["EVRITRA_RUN"] = runFolder;
            using (var process = Process.Start(info))
            {
                process.WaitForExit(30000);
            }
        }

        /// <summary>
        /// Serializes the request, sends it to Endpoint and parses the JSON reply; progress, when
        /// given, receives each intermediate message as JSON and its RpcCallbackResult is handed
        /// back to the client.
        /// </summary>
        private static Response Call(string contract, string command, string payload = null, Func<string, RpcCallbackResult> progress = null)
        {
            return Response.FromJson(new RpcClient(Endpoint).MakeRequest(new Request { Contract = contract, Command = command, Payload = payload }.ToJson(), progress));
        }

        private static int Ping()
        {
            return Call("Dependency", "Ping").ErrorCode;
        }

        /// <summary>
        /// Pings up to 30 times, one second apart, until the error code is 0; it returns without
        /// throwing after the last try, so a service that never comes up shows as a failure in the
        /// assertions that follow.
        /// </summary>
        private static void WaitForService()
        {
            for (var i = 0; i < 30 && Ping() != 0; i++)
            {
                Thread.Sleep(1000);
            }
        }

        /// <summary>
        /// Started as the README starts it, with no add-in installed: telemetry has nowhere to go.
        /// </summary>
        [Fact]
        public void StartedServiceServesItsEndpointUntilStopped()
        {
            using (var programData = new TempFolder())
            using (var run = new TempFolder())
            {
                RunService("start", programData.Path, run.Path);
                try
                {
                    WaitForService();
                    // With no telemetry add-in installed, LogEvent completes with false and the
                    // service writes TelemetryAddinMissing to its log under the redirected
                    // ProgramData folder.
                    Assert.False(new TelemetryLogger("Tests", "1.0", "id").LogEvent("TestEvent", new { A = 1 }, null).Result);
                    Assert.Contains("TelemetryAddinMissing", File.ReadAllText(Path.Combine(programData.Path, "Evritra", "VantageService", "Logs", "EvritraVantageService.log")));
                }
                finally
                {
                    RunService("stop", programData.Path, run.Path);
                }
                // Gives the stopped service time to release its endpoint; after that a ping must
                // return error code 1722 instead of 0.
                Thread.Sleep(2000);
                Assert.Equal(1722, Ping());
            }
        }

        /// <summary>
        /// A client's SchedulerTaskEvent subscription: its task runs ScheduleEventAction.exe, whose
        /// ScheduledTaskTimeUp the client hears; an unregistered task has no next run.
        /// </summary>
        [Fact]
        public void SubscribedTaskRunsAndItsSubscriberHearsTimeUp()
        {
            using (var programData = new TempFolder())
            using (var run = new TempFolder())
            {
                RunService("start", programData.Path, run.Path);
                try
                {
                    WaitForService();
                    // The "s" format gives a sortable local time to the second with a T between
                    // date and time; TaskA is due in three seconds, TaskB in an hour, so TaskB
                    // cannot fire during the test.
                    var start = DateTime.Now.AddSeconds(3).ToString("s");
                    var later = DateTime.Now.AddHours(1).ToString("s");
                    // The RegisterEvent payload carries SubscriptionArgsJson as a JSON string
                    // inside JSON, which is why the inner quotes are escaped twice.
                    string Subscription(string task, string time) =>
                        "{\"Name\":\"SchedulerTaskEvent\",\"SubscriptionArgsJson\":\"{\\\"Tasks\\\":[{\\\"TaskName\\\":\\\"" + task + "\\\",\\\"StartTime\\\":\\\"" + time + "\\\"}]}\"}";
                    Call("Evritra.Vantage.EventHub", "RegisterEvent", Subscription("TaskA", start));
                    Call("Evritra.Vantage.EventHub", "RegisterEvent", Subscription("TaskB", later));
                    // GetNextRunTime reports the time with a space where the "s" format has its T.
                    Assert.Equal(start.Replace('T', ' '), Call("Evritra.Vantage.EventHub", "GetNextRunTime", "TaskA").Payload);

                    var heard = new List<string>();
                    // Listen runs on its own task; the callback records the EventArgs of each
                    // progress message and returns Cancel, so the call ends after the first event.
                    var listen = Task.Run(() => Call("Evritra.Vantage.EventHub", "Listen", null, progress =>
                    {
                        heard.Add(JObject.Parse(Response.FromJson(progress).Payload)["EventArgs"].ToString());
                        return RpcCallbackResult.Cancel;
                    }));
                    // Twenty seconds covers TaskA's three-second delay plus its run; exactly one
                    // event, TaskA's, must have arrived.
                    Assert.True(listen.Wait(20000));
                    Assert.Equal(new[] { "{\"TaskName\":\"TaskA\"}" }, heard);

                    Call("Evritra.Vantage.EventHub", "UnRegisterEvent", Subscription("TaskB", later));
                    // Once TaskB is unregistered, its next run time comes back as the default
                    // DateTime value.
                    Assert.Equal("0001-01-01 00:00:00", Call("Evritra.Vantage.EventHub", "GetNextRunTime", "TaskB").Payload);
                }
                finally
                {
                    RunService("stop", programData.Path, run.Path);
                }
            }
        }
    }
}
