using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Evritra.Vantage;
using Evritra.VantageService.Utilities.Contract;
using Evritra.VantageService.Utilities.TelemetryClient;
using Xunit;

namespace Tests
{
    public class ServiceProgramTests
    {
        private const string Endpoint = "8EEFA2E8-D033-4A08-A484-139C0B09371D";

        private static void RunService(string command, string programData, string runFolder)
        {
            var info = new ProcessStartInfo(Service.RepositoryPath("stubs/service"), command) { UseShellExecute = false };
            info.EnvironmentVariables["ProgramData"] = programData;
            info.EnvironmentVariables["EVRITRA_RUN"] = runFolder;
            using (var process = Process.Start(info))
            {
                process.WaitForExit(30000);
            }
        }

        private static int Ping()
        {
            return Response.FromJson(new RpcClient(Endpoint).MakeRequest(new Request { Contract = "Dependency", Command = "Ping" }.ToJson())).ErrorCode;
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
                    for (var i = 0; i < 30 && Ping() != 0; i++)
                    {
                        Thread.Sleep(1000);
                    }
                    Assert.False(new TelemetryLogger("Tests", "1.0", "id").LogEvent("TestEvent", new { A = 1 }, null).Result);
                    Assert.Contains("TelemetryAddinMissing", File.ReadAllText(Path.Combine(programData.Path, "Evritra", "VantageService", "Logs", "EvritraVantageService.log")));
                }
                finally
                {
                    RunService("stop", programData.Path, run.Path);
                }
                Thread.Sleep(2000);
                Assert.Equal(1722, Ping());
            }
        }
    }
}
