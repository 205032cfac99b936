/*
 * Covers configuration decisions: which cloud link the service uses, whether a feature's filter
 * lets it apply, and whether a calling process counts as trusted. Tests that change shared state,
 * the CloudLinks registry value and the signature-check switch, keep the change inside finally or
 * using blocks.
 */
using System.Diagnostics;
using System.Threading;
using Evritra.Vantage.Utilities.CVHelper;
using Evritra.VantageService;
using Evritra.VantageService.ConfigService.Entity;
using Evritra.VantageService.Configurations;
using Evritra.VantageService.Utilities.DeviceInformation;
using Xunit;

namespace Tests
{
    public class ConfigurationTests
    {
        private const string CloudLinksKey = @"HKEY_LOCAL_MACHINE\SOFTWARE\WOW6432Node\Evritra\VantageService\CloudLinks";

        [Fact]
        public void StoredCloudLinkIsUsedOnlyOnAnInternalHost()
        {
            // Outside the InternalHost switch UpeUrlBase is the registry value; with InternalHost
            // 0 it is the built-in default and that default is also written into the registry,
            // which is why finally writes the stored value back.
            var stored = Device.Registry.QueryValue(CloudLinksKey, "UpeUrlHost", true);
            Assert.Equal(stored, CloudLinks.UpeUrlBase);
            try
            {
                using (new ServiceSwitch("InternalHost", 0))
                {
                    Assert.Equal("https://api.vendor.example", CloudLinks.UpeUrlBase);
                    Assert.Equal("https://api.vendor.example", Device.Registry.QueryValue(CloudLinksKey, "UpeUrlHost", true));
                }
            }
            finally
            {
                Device.Registry.WriteValue(CloudLinksKey, "UpeUrlHost", stored, true);
            }
        }

        [Fact]
        public void EntryWithoutFilterAppliesAndBrokenFilterDoesNot()
        {
            // No filter means the feature applies; a filter is a JSON rule that must be true, and
            // text that does not parse makes the feature not apply rather than throw.
            Assert.True(new Feature().Applicable());
            Assert.True(new Feature { Filter = "{\"==\":[1,1]}" }.Applicable());
            Assert.False(new Feature { Filter = "{\"==\":[1,2]}" }.Applicable());
            Assert.False(new Feature { Filter = "{\"==\":[1," }.Applicable());
        }

        [Fact]
        public void CallerIsTrustedAsCompanionAppOrByItsSignature()
        {
            // The two sleep processes differ only in PACKAGE_FAMILY_NAME; inside CvOff only the
            // one carrying the consumer package family name is trusted, and outside it the plain
            // one is too.
            var app = new ProcessStartInfo("sleep", "30") { UseShellExecute = false };
            app.EnvironmentVariables["PACKAGE_FAMILY_NAME"] = Constants.ConsumerVantagePfn;
            using (var companion = Process.Start(app))
            using (var plain = Process.Start(new ProcessStartInfo("sleep", "30") { UseShellExecute = false }))
            {
                // Gives both processes time to start before their ids are checked.
                Thread.Sleep(300);
                using (ServiceSwitch.CvOff())
                {
                    Assert.True(ProcTrustedStatusHelper.IsTrusted((uint)companion.Id));
                    Assert.False(ProcTrustedStatusHelper.IsTrusted((uint)plain.Id));
                }
                Assert.True(ProcTrustedStatusHelper.IsTrusted((uint)plain.Id));
                companion.Kill();
                plain.Kill();
            }
        }
    }
}
