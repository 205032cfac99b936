/*
 * Drives each contract the way a client would: Service.Dispatch sends a contract, command and
 * payload, optionally with a caller process id, and the tests read the response's error code and
 * JSON payload. Streaming commands instead go through an RpcClient against an endpoint opened by
 * Service.Serve, whose progress callback decides when to cancel. The tests cover device info and
 * the live performance monitor, the frequency-state buffer reader, the device filter, the registry
 * walk, the dependency contract, self-selected customer info, the event hub, add-in settings,
 * unknown contracts and contracts answered by an add-in's host process. Registry tags, endpoints
 * and caller processes the tests create are removed in finally or using blocks.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Evritra.Vantage;
using Evritra.Vantage.RpcCommon;
using Evritra.VantageService.Addin;
using Evritra.VantageService.ContractHandler.CustomerInfo.SelfSelect;
using Evritra.VantageService.ContractHandler.DeviceInfo.Monitor;
using Evritra.VantageService.ContractHandler.EventPump;
using Evritra.VantageService.LocalSettings;
using Evritra.VantageService.StateMachine;
using Evritra.VantageService.Utilities.Contract;
using Evritra.VantageService.Utilities.DeviceInformation;
using Evritra.VantageService.Utilities.TelemetryClient;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Each contract as a client calls it, through MessageDispatcher.RequestMade.
    /// </summary>
    public class DispatcherTests
    {
        /// <summary>
        /// Applicability tag key; its System.Profile.Gaming value is what turns isGaming on in the
        /// device info answer.
        /// </summary>
        private const string TagsKey = @"HKLM\SOFTWARE\WOW6432Node\Evritra\ImController\Applicability\Tags";

        /// <summary>
        /// Reads a response's Payload as a JSON object; parsing throws if it is empty or not an
        /// object, which fails the test at that call.
        /// </summary>
        private static JObject Payload(Response response) => JObject.Parse(response.Payload);

        /// <summary>
        /// Starts a sleep process that lives a minute, used as a caller whose pid registers events;
        /// each caller kills it when done.
        /// </summary>
        private static Process StartClient()
        {
            return Process.Start(new ProcessStartInfo("sleep", "60") { UseShellExecute = false });
        }

        [Fact]
        public void DeviceInfoAnswersFromThisDevice()
        {
            var info = Payload(Service.Dispatch("VantageService.DeviceInfo", "Get-DeviceInfo"));
            Assert.Equal("EVRITRA", (string)info["bios"]["manufacturer"]);
            Assert.Equal("AMD EPYC Processor", (string)info["cpu"]["name"]);
            // deviceId is checked only for its 64-character length; isGaming starts false because
            // the gaming tag is absent.
            Assert.Equal(64, ((string)info["deviceId"]).Length);
            Assert.False((bool)info["isGaming"]);
            // Writing the tag turns isGaming on in the next answer; finally deletes it so later
            // tests see false again.
            Device.Registry.WriteValue(TagsKey, "System.Profile.Gaming", "true", true);
            try
            {
                Assert.True((bool)Payload(Service.Dispatch("VantageService.DeviceInfo", "Get-DeviceInfo"))["isGaming"]);
            }
            finally
            {
                Device.Registry.DeleteValue(TagsKey, "System.Profile.Gaming", true);
            }

            Assert.All(Payload(Service.Dispatch("VantageService.DeviceInfo", "Get-DiskInfo"))["disks"],
                disk => Assert.True((long)disk["sizeInBytes"] > 0));
            var memory = Payload(Service.Dispatch("VantageService.DeviceInfo", "Get-MemoryUsage"));
            Assert.Equal((long)Device.MemoryUsage.TotalSizeInBytes, (long)memory["totalSizeInBytes"]);
            // An unknown command inside a known contract gives error code 404.
            Assert.Equal(404, Service.Dispatch("VantageService.DeviceInfo", "Get-Nothing").ErrorCode);
        }

        [Fact]
        public void SystemPerformanceFollowsLoadUntilClientCancels()
        {
            var endpoint = "test.service." + Guid.NewGuid().ToString("N");
            // A freshly named endpoint keeps this streaming test apart from other servers; one
            // spinning task per processor drives CPU load above the 50 percent checked below.
            var server = Service.Serve(endpoint);
            var busy = true;
            var workers = Enumerable.Range(0, Environment.ProcessorCount).Select(_ => Task.Run(() =>
            {
                // Volatile.Read makes each loop see the false written in finally; a plain read
                // could be hoisted out of the loop and spin forever.
                while (Volatile.Read(ref busy))
                {
                }
            })).ToList();
            try
            {
                var samples = new List<JObject>();
                // Progress carries one sample per message; returning Cancel on the third ends the
                // request, so exactly three samples are collected.
                new RpcClient(endpoint).MakeRequest(
                    new Request { Contract = "VantageService.DeviceInfo", Command = "Monitor-SystemPerformance" }.ToJson(),
                    progress =>
                    {
                        samples.Add(JObject.Parse(Response.FromJson(progress).Payload));
                        return samples.Count == 3 ? RpcCallbackResult.Cancel : RpcCallbackResult.Continue;
                    });

                Assert.Equal(3, samples.Count);
                Assert.All(samples, sample => Assert.InRange((double)sample["cpuLoad"], 0, 100));
                Assert.True((double)samples.Last()["cpuLoad"] > 50);
                // The first cpu MHz line of /proc/cpuinfo, parsed with the invariant culture and
                // divided by 1000, must be within 0.1 of the reported GHz; e.g. 2450.000 MHz
                // accepts 2.35 to 2.55.
                var mhz = double.Parse(File.ReadLines("/proc/cpuinfo").First(line => line.StartsWith("cpu MHz")).Split(':')[1].Trim(),
                    System.Globalization.CultureInfo.InvariantCulture);
                Assert.InRange((double)samples.Last()["cpuGhz"], mhz / 1000 - 0.1, mhz / 1000 + 0.1);

                // A requested interval sets the pace: three samples 200 ms apart.
                var paced = 0;
                var clock = Stopwatch.StartNew();
                new RpcClient(endpoint).MakeRequest(
                    new Request { Contract = "VantageService.DeviceInfo", Command = "Monitor-SystemPerformance", Payload = "{\"intervalMs\":200}" }.ToJson(),
                    progress => ++paced == 3 ? RpcCallbackResult.Cancel : RpcCallbackResult.Continue);
                Assert.Equal(3, paced);
                // The 500 ms lower bound fails a stream that ignores intervalMs and sends its
                // samples faster.
                Assert.InRange(clock.ElapsedMilliseconds, 500, 2000);
            }
            finally
            {
                // Clearing busy before waiting lets the spinning tasks return; the server stops
                // only after they have.
                busy = false;
                Task.WaitAll(workers.ToArray());
                server.Stop();
            }
        }

        [Fact]
        public void FrequencyStatesAreReadWholeWithTheirFullHitCounts()
        {
            // Windows' layout: the processor count, each processor's offset, then at each offset
            // its number, its state count and 16 bytes a state (hit count, percent at byte 8).
            var count = Environment.ProcessorCount;
            // One processor record is an 8-byte header plus three 16-byte states, 56 bytes.
            const int size = 8 + 3 * 16;
            // Four bytes of count, four per offset, then the records: with 4 processors that is 20
            // + 224 = 244 bytes.
            var buffer = new byte[4 * (1 + count) + count * size];
            BitConverter.GetBytes(count).CopyTo(buffer, 0);
            for (var cpu = 0; cpu < count; cpu++)
            {
                // Records sit back to back after the offset table, so processor 1's record starts
                // at 4 * (1 + count) + 56.
                var offset = 4 * (1 + count) + cpu * size;
                BitConverter.GetBytes(offset).CopyTo(buffer, 4 * (1 + cpu));
                // The state count 3 goes at byte 4 of the record; the processor number at byte 0
                // is left zero.
                BitConverter.GetBytes(3).CopyTo(buffer, offset + 4);
                for (var state = 0; state < 3; state++)
                {
                    // Hit counts above 2^32 (0x100000000 plus the state index) come out wrong
                    // unless the reader takes all 8 bytes; percentages 50, 75 and 100 tell the
                    // states apart.
                    BitConverter.GetBytes(0x100000000UL + (ulong)state).CopyTo(buffer, offset + 8 + 16 * state);
                    buffer[offset + 16 + 16 * state] = (byte)(50 + 25 * state);
                }
            }

            // GetStateDistributions is private and static, so reflection reaches it and Invoke
            // passes no instance and the buffer as its only argument.
            var read = typeof(CpuFrequencyMonitor).GetMethod("GetStateDistributions", BindingFlags.NonPublic | BindingFlags.Static);
            var distributions = ((IEnumerable<CpuFrequencyMonitor.StateDistribution>)read.Invoke(null, new object[] { buffer })).ToList();
            Assert.Equal(count, distributions.Count);
            // Checking the last processor's record proves the offsets were followed past the first
            // one.
            Assert.Equal(new[] { 0x100000000UL, 0x100000001UL, 0x100000002UL }, distributions.Last().States.Select(state => state.Hits));
            Assert.Equal(new byte[] { 50, 75, 100 }, distributions.Last().States.Select(state => state.PercentFrequency));
        }

        [Fact]
        public void DeviceFilterEvaluatesRulesOverUserTagsAndSelfSelection()
        {
            // Tags stored by setUserTags are visible to eval and calc under the UserTags prefix.
            Assert.Equal(0, Service.Dispatch("Utilities.DeviceFilter", "setUserTags", "{\"tags\":{\"k\":\"v\"}}").ErrorCode);
            Assert.Equal("v", (string)Payload(Service.Dispatch("Utilities.DeviceFilter", "getUserTags"))["tags"]["k"]);
            Assert.True((bool)Payload(Service.Dispatch("Utilities.DeviceFilter", "eval", "{\"==\":[{\"var\":\"UserTags.k\"},\"v\"]}"))["result"]);
            Assert.Equal("v", (string)Payload(Service.Dispatch("Utilities.DeviceFilter", "calc", "{\"var\":\"UserTags.k\"}"))["result"]);

            var segment = "SMB-" + Guid.NewGuid().ToString("N");
            Service.Dispatch("Dependency", "Ping");
            Service.Dispatch("CustomerInfo.SelfSelect", "Update-Config", "{\"segment\":\"" + segment + "\"}");
            // The segment from Update-Config reaches the filter later, so Eventually polls until
            // eval sees it; the same segment with an extra character must still evaluate false.
            Assert.True(Service.Eventually(() => (bool)Payload(Service.Dispatch("Utilities.DeviceFilter", "eval",
                "{\"==\":[{\"var\":\"Segment\"},\"" + segment + "\"]}"))["result"]));
            Assert.False((bool)Payload(Service.Dispatch("Utilities.DeviceFilter", "eval",
                "{\"==\":[{\"var\":\"Segment\"},\"" + segment + "2\"]}"))["result"]);
        }

        [Fact]
        public void KeyChildrenWalkReadsKeyAndEverySubkey()
        {
            // Backslashes are escaped twice, once for C# and once for JSON, so the service
            // receives the location with single backslashes.
            var response = Service.Dispatch("SystemUtilities.Registry", "Get-KeyChildren",
                "{\"KeyList\":[{\"Location\":\"HKLM\\\\HARDWARE\\\\DESCRIPTION\\\\System\"}]}");
            // KeyList returns one entry per key visited, the requested one and each subkey below
            // it, two levels down for CentralProcessor\0; locations are lowercased so the lookups
            // do not depend on the casing in the answer.
            var lists = Payload(response)["KeyList"].ToDictionary(list => ((string)list["Location"]).ToLowerInvariant(), list => list["KeyChildren"]);
            Assert.Contains(lists[@"hklm\hardware\description\system\bios"], child => (string)child["Name"] == "BIOSVersion");
            Assert.Contains(lists[@"hklm\hardware\description\system\centralprocessor\0"],
                child => (string)child["Value"] == "AMD EPYC Processor");
        }

        [Fact]
        public void DependencyReportsStateAndRefusesUntrustedUpgrade()
        {
            Assert.Equal(0, Service.Dispatch("Dependency", "Ping").ErrorCode);
            var status = Payload(Service.Dispatch("Dependency", "Get-ImcStatus"));
            Assert.False((bool)status["IsImcInstalled"]);
            Assert.Equal("1.0.0.0", (string)status["VantageSvcVersion"]);
            var ready = Payload(Service.Dispatch("Dependency", "Is-Ready", "{}"));
            Assert.False((bool)ready["IsReady"]);
            Assert.Equal("1.0.0.0", (string)ready["InstalledSvcVersion"]);
            Assert.Equal("Idle", (string)Payload(Service.Dispatch("Dependency", "Get-UpdateState"))["State"]);
            Assert.Equal(0, Service.Dispatch("Dependency", "CheckUpdate").ErrorCode);

            using (var temp = new TempFolder())
            using (ServiceSwitch.CvOff())
            {
                // The client runs from a copy of sleep in the temporary folder, beside a file
                // named Dependency.tar holding a copy of the assembly that contains Service; with
                // CvOff in force, Upgrade from that client's pid is refused with 403 and File Not
                // Trusted.
                var program = Path.Combine(temp.Path, "client");
                File.Copy("/bin/sleep", program);
                File.Copy(typeof(Service).Assembly.Location, Path.Combine(temp.Path, "Dependency.tar"));
                using (var client = Process.Start(new ProcessStartInfo(program, "30") { UseShellExecute = false }))
                {
                    // Gives the client time to start before its pid is sent.
                    Thread.Sleep(300);
                    var upgrade = Service.Dispatch("Dependency", "Upgrade", null, (uint)client.Id);
                    client.Kill();
                    Assert.Equal(403, upgrade.ErrorCode);
                    Assert.Contains("File Not Trusted", upgrade.ErrorDesc);
                }
            }

            // TriggerInstall leaves the shared singleton state machine in Stopping once this test
            // ends.
            Assert.Equal(0, Service.Dispatch("Dependency", "TriggerInstall").ErrorCode);
            Assert.Equal(ServiceState.Stopping, ServiceStateMachine.Instance.State);
        }

        [Fact]
        public void SelfSelectMergesPartialUpdatesAndRefusesARepeat()
        {
            var segment = "Seg-" + Guid.NewGuid().ToString("N");
            // Update-Config merges fields: the later customtags-only update keeps segment and
            // smbRole, and an identical repeat returns false.
            Assert.True((bool)Payload(Service.Dispatch("CustomerInfo.SelfSelect", "Update-Config", "{\"segment\":\"" + segment + "\",\"smbRole\":\"Owner\"}"))["result"]);
            var tags = "{\"customtags\":\"a,b\"}";
            Assert.True((bool)Payload(Service.Dispatch("CustomerInfo.SelfSelect", "Update-Config", tags))["result"]);
            Assert.False((bool)Payload(Service.Dispatch("CustomerInfo.SelfSelect", "Update-Config", tags))["result"]);

            var config = Payload(Service.Dispatch("CustomerInfo.SelfSelect", "Get-Config"));
            Assert.Equal(segment, (string)config["segment"]);
            Assert.Equal("Owner", (string)config["smbRole"]);
            Assert.Equal("a,b", (string)config["customtags"]);

            // A restarted service has not read the user's file yet; a partial update keeps the
            // fields it leaves out from that file.
            var restarted = (SelfSelectAgent)Activator.CreateInstance(typeof(SelfSelectAgent), true);
            Assert.True(restarted.UpdateConfig("{\"customtags\":\"c\"}"));
            Assert.Equal(segment, restarted.GetConfig().Segment);
            Assert.Equal("Owner", restarted.GetConfig().SmbRole);
        }

        [Fact]
        public void EventHubRegistersUnregistersAndRefusesBadArguments()
        {
            using (var client = StartClient())
            {
                var pid = (uint)client.Id;
                // SubscriptionArgsJson is JSON text nested in JSON, hence the escaped quotes;
                // nested text that does not parse, as in the bad request, gives 498 and wrong
                // subscription args.
                var logon = "{\"Name\":\"SessionChange\",\"SubscriptionArgsJson\":\"{\\\"Triggers\\\":[5]}\"}";
                Assert.Contains("SessionChange", Service.Dispatch("Evritra.Vantage.EventHub", "RegisterEvent", logon, pid).Payload);
                // Subscriptions are looked up by the caller pid passed with each request.
                Assert.Contains("SessionChange", Service.Dispatch("Evritra.Vantage.EventHub", "GetEventSubscription", null, pid).Payload);

                var bad = Service.Dispatch("Evritra.Vantage.EventHub", "RegisterEvent", "{\"Name\":\"SessionChange\",\"SubscriptionArgsJson\":\"{Triggers:\"}", pid);
                Assert.Equal(498, bad.ErrorCode);
                Assert.Equal("wrong subscription args", bad.ErrorDesc);

                // UnRegisterEvent answers with the subscriptions left for this pid, which no
                // longer include SessionChange.
                Assert.DoesNotContain("SessionChange", Service.Dispatch("Evritra.Vantage.EventHub", "UnRegisterEvent", logon, pid).Payload);
                client.Kill();
            }
        }

        [Fact]
        public void FiredEventReachesListeningClientUntilItCancels()
        {
            using (var client = StartClient())
            {
                var pid = (uint)client.Id;
                var endpoint = "test.service." + Guid.NewGuid().ToString("N");
                // The endpoint is served with the client's pid, the same pid that registers
                // TestEvent below.
                var server = Service.Serve(endpoint, pid);
                try
                {
                    Service.Dispatch("Dependency", "Ping");
                    Service.Dispatch("Evritra.Vantage.EventHub", "RegisterEvent", "{\"Name\":\"TestEvent\"}", pid);
                    var heard = new List<string>();
                    // Listen runs on another task because it blocks until cancelled; its callback
                    // cancels on the first event, so heard records one name at most.
                    var listen = Task.Run(() => new RpcClient(endpoint).MakeRequest(
                        new Request { Contract = "Evritra.Vantage.EventHub", Command = "Listen" }.ToJson(),
                        progress =>
                        {
                            heard.Add(JObject.Parse(Response.FromJson(progress).Payload)["Name"].ToString());
                            return RpcCallbackResult.Cancel;
                        }));
                    // The pause lets Listen attach before events fire; OtherEvent has no
                    // registration for this pid, so TestEvent is the only name heard.
                    Thread.Sleep(500);
                    Service.Dispatch("Evritra.Vantage.EventHub", "FireEvent", "{\"Name\":\"OtherEvent\"}", pid);
                    Service.Dispatch("Evritra.Vantage.EventHub", "FireEvent", "{\"Name\":\"TestEvent\",\"EventArgs\":\"{}\"}", pid);

                    Assert.True(listen.Wait(10000));
                    // A Listen ended by its callback returns error code 499 in its final response;
                    // the ten-second wait keeps a hang from stalling the run.
                    Assert.Equal(499, Response.FromJson(listen.Result).ErrorCode);
                    Assert.Equal(new[] { "TestEvent" }, heard);
                }
                finally
                {
                    server.Stop();
                    client.Kill();
                }
            }
        }

        [Fact]
        public void AddinSettingsAreKeptPerComponentKeyAndUser()
        {
            // Settings are keyed by component, key and username, so the same component and key
            // under user W reads null.
            var setting = "{\"component\":\"my-app.v2\",\"key\":\"K\",\"value\":\"V\",\"username\":\"U\"}";
            Assert.Equal("true", Service.Dispatch("Evritra.Vantage.AddinSetting", "WriteSetting", setting).Payload);
            Assert.Equal("V", (string)Payload(Service.Dispatch("Evritra.Vantage.AddinSetting", "ReadSetting", setting))["value"]);
            Assert.Equal("V", (string)Payload(Service.Dispatch("Evritra.Vantage.AddinSetting", "ReadAllSettings", setting))["allsettings"]["K"]);
            Assert.Null((string)Payload(Service.Dispatch("Evritra.Vantage.AddinSetting", "ReadSetting", setting.Replace("\"U\"", "\"W\"")))["value"]);

            Service.Dispatch("Evritra.Vantage.AddinSetting", "DeleteSetting", setting);
            Assert.Null((string)Payload(Service.Dispatch("Evritra.Vantage.AddinSetting", "ReadSetting", setting))["value"]);
            // A payload that is not JSON gives 498.
            Assert.Equal(498, Service.Dispatch("Evritra.Vantage.AddinSetting", "ReadSetting", "{bad").ErrorCode);

            // A store that failed to open is opened by the next Setup.
            LocalSettingsDb.Dispose();
            LocalSettingsDb.Setup("/nonexistent/LocalSettings.db");
            LocalSettingsDb.Setup(null);
            Assert.Equal("true", Service.Dispatch("Evritra.Vantage.AddinSetting", "WriteSetting", setting).Payload);
        }

        [Fact]
        public void UnknownContractGetsBrokerError()
        {
            // Besides the 404, the broker names the unknown contract in ErrorDesc.
            var response = Service.Dispatch("Some.Unknown", "Do-It");
            Assert.Equal(404, response.ErrorCode);
            Assert.Contains("Some.Unknown", response.ErrorDesc);
        }

        /// <summary>
        /// The test add-in owns Test.Echo and Vantage.Telemetry; its host is the stand-in.
        /// </summary>
        [Fact]
        public void AddinContractsAreAnsweredByItsHostWhichMayKeepOnlyItselfAlive()
        {
            // The answer echoes the add-in name, command and payload, showing the request reached
            // the add-in's host process.
            var answer = Payload(Service.Dispatch("Test.Echo", "Say", "hi"));
            Assert.Equal(Service.TestAddin, (string)answer["addin"]);
            Assert.Equal("Say", (string)answer["Command"]);
            Assert.Equal("hi", (string)answer["Payload"]);

            // The host's pid, read from AddinPidMap, is sent below as the caller so the
            // environment commands see the host itself.
            var hostPid = (uint)AddinHostManager.AddinPidMap["SYSTEM-" + Service.TestAddin];
            var server = Service.Serve("8EEFA2E8-D033-4A08-A484-139C0B09371D");
            try
            {
                // LogEvent completes true while the fixed endpoint above is served; that server is
                // stopped in finally.
                Assert.True(new TelemetryLogger("Tests", "1.0", "id").LogEvent("TestEvent", new { A = 1 }, null).Result);

                // Keep-Alive from the host's pid for its own add-in succeeds; from that pid for
                // another add-in, or Exit with no caller pid, gets 403; Sleep is unknown and gets
                // 404.
                Assert.Equal(0, Service.Dispatch("AddinEnvironment", "Keep-Alive", Service.TestAddin, hostPid).ErrorCode);
                Assert.Equal(403, Service.Dispatch("AddinEnvironment", "Keep-Alive", "Evritra.Vantage.OtherAddin", hostPid).ErrorCode);
                Assert.Equal(403, Service.Dispatch("AddinEnvironment", "Exit", Service.TestAddin).ErrorCode);
                Assert.Equal(404, Service.Dispatch("AddinEnvironment", "Sleep", Service.TestAddin, hostPid).ErrorCode);

                Service.Dispatch("Evritra.Vantage.EventHub", "RegisterEvent", "{\"Name\":\"TestAddinEvent\"}", hostPid);
                // A new AddinEventAgent builds the add-in's full subscription set as at its next
                // start: SessionChange alongside TestAddinEvent, registered above from the host
                // pid; names are sorted before comparing.
                var nextStart = new AddinEventAgent(Service.TestAddin);
                nextStart.InitializeEventSubscription(false);
                Assert.Equal(new[] { "SessionChange", "TestAddinEvent" },
                    nextStart.GetFullEventSubscription().EventSubscriptions.Select(subscription => subscription.Name).OrderBy(name => name));
            }
            finally
            {
                server.Stop();
                // Disposes the running test add-in, if GetRunningAddin finds one.
                AddinHostManager.GetRunningAddin(Service.TestAddin)?.Dispose();
            }
        }
    }
}
