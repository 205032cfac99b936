/*
 * Tests the calls that reach the cloud endpoint: registering a device with a proof-of-work API
 * key, and rolling a hypothesis group that is kept once stored. The class fixture is shared by
 * xUnit, so one local Python server process on port 8741 starts before the first test in
 * CloudTests and is killed after the last.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Evritra.VantageService.ContractHandler.DeviceFilter.Hypothesis;
using Evritra.VantageService.ContractHandler.DeviceFilter.Upe.Helper;
using Evritra.VantageService.ContractHandler.DeviceFilter.Upe.Model;
using Evritra.VantageService.Utilities;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The cloud stand-in on the port the seeded CloudLinks name.
    /// </summary>
    public sealed class CloudStandIn : IDisposable
    {
        private readonly Process _server;

        public CloudStandIn()
        {
            // Standard error is redirected and drained by an empty asynchronous handler so the
            // server never blocks on a full pipe; the half-second sleep gives it time to start
            // listening before the first request.
            _server = Process.Start(new ProcessStartInfo("python3", Service.RepositoryPath("stubs/cloud/server.py") + " 8741")
            {
                UseShellExecute = false,
                RedirectStandardError = true
            });
            _server.ErrorDataReceived += (sender, e) => { };
            _server.BeginErrorReadLine();
            Thread.Sleep(500);
        }

        public void Dispose()
        {
            _server.Kill();
            _server.Dispose();
        }
    }

    public class CloudTests : IClassFixture<CloudStandIn>
    {
        [Fact]
        public void UpeRegistersWithItsProofOfWork()
        {
            var essential = JObject.Parse(Service.Dispatch("VantageService.UPE", "GetUpeEssiential").Payload);
            // apiKey is 128 hex digits, the 64 bytes of a SHA-512 digest, which the next test
            // recomputes from the same fields.
            Assert.Matches("^[0-9a-f]{128}$", (string)essential["apiKey"]);
            Assert.Equal(0, Service.Dispatch("VantageService.UPE", "RegisterDevice", essential.ToString()).ErrorCode);
        }

        [Fact]
        public void ProofOfWorkHasEighteenZeroBitsAndATamperedCounterIsRefused()
        {
            var essential = new UpeEssential { AnonUserId = Guid.NewGuid().ToString(), DeviceId = "d" + Guid.NewGuid().ToString("N") };
            new UpeEssentialHelper().RefreshApiKey(essential);

            // The hashed input is the UTF-8 text of salt, timestamp, user id, device id and client
            // agent id, followed by an 8-byte counter decoded from the first 16 hex digits of
            // Cnonce.
            var seed = Encoding.UTF8.GetBytes(essential.UpeSalt + essential.UtcTimeStamp + essential.AnonUserId + essential.DeviceId + essential.ClientAgentId);
            var counter = Enumerable.Range(0, 8).Select(i => Convert.ToByte(essential.Cnonce.Substring(2 * i, 2), 16)).ToArray();
            byte[] hash;
            using (var sha = SHA512.Create())
            {
                hash = sha.ComputeHash(seed.Concat(counter).ToArray());
            }
            // Two zero bytes plus the top two bits of the third (mask 0xC0) make 8 + 8 + 2 = 18
            // leading zero bits.
            Assert.True(hash[0] == 0 && hash[1] == 0 && (hash[2] & 0xC0) == 0);
            Assert.Equal(Utils.BytesToHex(hash), essential.ApiKey);

            var helper = new UpeAgentHelper();
            Assert.NotNull(helper.PostRegisterDevice(essential).Result);
            // Flipping the low bit of the first counter byte, e.g. 3A to 3B, and writing it back
            // in hex no longer matches the key, so the registration is refused and the result is
            // null.
            essential.Cnonce = (counter[0] ^ 1).ToString("X2") + essential.Cnonce.Substring(2);
            Assert.Null(helper.PostRegisterDevice(essential).Result);
        }

        [Fact]
        public void HypothesisGroupIsRolledFromTheCloudDocumentAndKept()
        {
            string group = null;
            // The first manager's run stores a DashboardLayout group, which Eventually polls for;
            // the second runs for a full second and must leave that group unchanged instead of
            // rolling again.
            using (new HypothesisManager())
            {
                Service.Eventually(() => HypothesisManager.Load().TryGetValue("DashboardLayout", out group));
            }
            Assert.Contains(group, new[] { "A", "B" });
            using (new HypothesisManager())
            {
                Thread.Sleep(1000);
                Assert.Equal(group, HypothesisManager.Load()["DashboardLayout"]);
            }
            // The device filter's calc command reads the same stored group under the
            // HypothesisGroups prefix.
            Assert.Equal(group, (string)JObject.Parse(Service.Dispatch("Utilities.DeviceFilter", "calc",
                "{\"var\":\"HypothesisGroups.DashboardLayout\"}").Payload)["result"]);
        }
    }
}
