// Stand-in for the add-in host program (Evritra.Vantage.AddinHost*.exe), which loads an add-in and
// serves its contracts for the service. Started as {name} {dllPath} {endpoint} {signalId}
// {idleTimeout}, it serves the endpoint with the RPC library and loads nothing: AddinHost.Terminating
// ends it, an EventRecieved event is accepted, and any other request is answered with what it got
// (add-in, contract, command and payload), so a run shows the request went through. The real host
// ends when the service's running signal ({signalId}) goes away; named signals do not cross
// processes here, so this one ends when the process that started it has ended.
using System;
using System.IO;
using System.Threading;
using Evritra.Vantage;
using Evritra.VantageService.Utilities.Contract;
using Newtonsoft.Json;

namespace Evritra.Vantage.AddinHost
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 3)
            {
                Console.Error.WriteLine("usage: {name} {dllPath} {endpoint} {signalId} {idleTimeout}");
                return 1;
            }
            var name = args[0];
            var endpoint = args[2];
            var terminating = new ManualResetEventSlim();
            var server = new RpcServer(endpoint);
            if (!server.Start((string text, out string response, uint pid) =>
                {
                    var request = Request.FromJson(text);
                    if (request.Contract == "AddinHost.Terminating")
                    {
                        terminating.Set();
                    }
                    response = new Response
                    {
                        Type = ResponseType.Response,
                        ErrorDesc = "Succeed",
                        Payload = request.Command == "EventRecieved" || request.Contract == "AddinHost.Terminating"
                            ? string.Empty
                            : JsonConvert.SerializeObject(new { addin = name, request.Contract, request.Command, request.Payload })
                    }.ToJson();
                    return true;
                }))
            {
                return 2;
            }
            try
            {
                // Tells the service the host is ready, where named events cross processes.
                using (var ready = EventWaitHandle.OpenExisting("Global\\VantageAddin" + endpoint))
                {
                    ready.Set();
                }
            }
            catch (Exception)
            {
                // Without the signal the service waits its own timeout and goes on.
            }
            var service = ParentProcessId();
            new Thread(() =>
            {
                while (ParentProcessId() == service)
                {
                    Thread.Sleep(2000);
                }
                terminating.Set();
            }) { IsBackground = true }.Start();
            terminating.Wait();
            server.Stop();
            return 0;
        }

        /// <summary>
        /// From /proc/self/stat: "pid (name) state ppid ...".
        /// </summary>
        private static string ParentProcessId()
        {
            return File.ReadAllText("/proc/self/stat").Split(')')[1].Trim().Split(' ')[1];
        }
    }
}
