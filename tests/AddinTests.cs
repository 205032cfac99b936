/*
 * Covers the add-in plumbing outside the dispatcher: parsing an add-in manifest from XML and
 * carrying it through a subscription document, resolving an add-in's host executable through the
 * static host validator, unpacking a cabinet file and launching a process. The validator's lock is
 * static and outlives each test, so the test that releases it locks it again in a finally block
 * before its last check.
 */
using System;
using System.IO;
using System.Linq;
using Evritra.Vantage.SetupUtility.Helpers;
using Evritra.VantageService.Addin;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.Addin;
using Evritra.VantageService.Utilities.ProcessUtil;
using Xunit;

namespace Tests
{
    public static class Xml
    {
        /// <summary>
        /// RunAs System is what the first test reads back as IsElevatedAddin true; the two Contract
        /// elements are expected back in document order, and the subscription arguments travel as
        /// JSON text inside an element, so the test only checks that they were parsed into
        /// something.
        /// </summary>
        public const string ManifestXml = @"<AddinManifest>
  <Name>Evritra.Vantage.TestAddin</Name>
  <Version>1.0.0.0</Version>
  <RunAs>System</RunAs>
  <Contracts><Contract Name=""Test.Echo"" /><Contract Name=""Vantage.Telemetry"" /></Contracts>
  <EventSubscriptions>
    <EventSubscription><Name>SessionChange</Name><SubscriptionArgsJson>{""Triggers"":[5]}</SubscriptionArgsJson></EventSubscription>
  </EventSubscriptions>
</AddinManifest>";
    }

    public class AddinTests
    {
        [Fact]
        public void ManifestReadsBackItsContractsAndSubscriptions()
        {
            var manifest = AddinManifest.FromXml(Xml.ManifestXml);
            Assert.Equal("Evritra.Vantage.TestAddin", manifest.Name);
            Assert.Equal("1.0.0.0", manifest.Version);
            Assert.True(manifest.IsElevatedAddin);
            Assert.Equal(new[] { "Test.Echo", "Vantage.Telemetry" }, manifest.Contracts.Select(contract => contract.Name));
            var subscription = Assert.Single(manifest.EventSubscriptions);
            Assert.Equal("SessionChange", subscription.Name);
            Assert.NotNull(subscription.EventSubArgs);

            // Serialising a VantageSubscription that wraps the parsed manifest and parsing it
            // again checks that contracts survive a second round trip, not only the first parse.
            var subscriptionXml = new VantageSubscription { Addins = new[] { manifest } }.ToXml();
            Assert.Equal("Test.Echo", VantageSubscription.FromXml(subscriptionXml).Addins[0].Contracts[0].Name);
        }

        [Fact]
        public void ReleasedHostsServeAnAddinOnlyAfterTheyAreCheckedAgain()
        {
            var addin = typeof(AddinTests).Assembly.Location;
            // GetAddinHostPath resolves only while the hosts are validated and locked; once
            // ReleaseAllAddinHosts runs, the same call throws PlatformNotSupportedException until
            // they are validated again.
            AddinHostValidator.ValidateAndLockAddinHosts();
            Assert.EndsWith("EvritraVantage-(HostCheck).exe", AddinHostValidator.GetAddinHostPath(addin, "Evritra.Vantage.HostCheck"));
            AddinHostValidator.ReleaseAllAddinHosts();
            try
            {
                Assert.Throws<PlatformNotSupportedException>(() => AddinHostValidator.GetAddinHostPath(addin, "Evritra.Vantage.HostCheck"));
            }
            finally
            {
                // Locking again in finally keeps the shared validator usable for other tests even
                // when the assertion above fails.
                AddinHostValidator.ValidateAndLockAddinHosts();
            }
            Assert.EndsWith("EvritraVantage-(HostCheck).exe", AddinHostValidator.GetAddinHostPath(addin, "Evritra.Vantage.HostCheck"));
        }

        [Fact]
        public void CabinetUnpacksEveryFileAndMissingCabinetFails()
        {
            using (var temp = new TempFolder())
            {
                var first = temp.Write("in/a.txt", "first file");
                var second = temp.Write("in/b.bin", "second\nfile");
                var cab = temp.WriteCabinet("test.cab", first, second);
                var output = Path.Combine(temp.Path, "out");

                // Files come out flat under the output folder by their own names, so in/a.txt is
                // compared with out/a.txt; a cabinet path with no file behind it makes
                // ExtractCabPackage return false rather than throw.
                Assert.True(UnZipHelper.ExtractCabPackage(cab, output));
                Assert.Equal(File.ReadAllBytes(first), File.ReadAllBytes(Path.Combine(output, "a.txt")));
                Assert.Equal(File.ReadAllBytes(second), File.ReadAllBytes(Path.Combine(output, "b.bin")));
                Assert.False(UnZipHelper.ExtractCabPackage(cab + ".missing", output));
            }
        }

        [Fact]
        public void LaunchProcessStartsProgramAndMissingFileGivesNull()
        {
            using (var launcher = new ProcessLauncher())
            {
                // An existing program gives a live Process (sleep 5 has not exited when checked,
                // and is killed so the test does not wait for it); a missing executable gives null
                // instead of an exception.
                using (var process = launcher.LaunchProcess("/bin/sleep", "5", false))
                {
                    Assert.False(process.HasExited);
                    process.Kill();
                }
                Assert.Null(launcher.LaunchProcess("/bin/missing-program", "", false));
            }
        }
    }
}
