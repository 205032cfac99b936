/*
 * Runs setup steps against real folders and the registry: unpacking the service and add-in
 * cabinets, choosing license text and language from the UI culture, and finding and cancelling
 * delete-at-reboot entries. Each cabinet test works inside a TempFolder.
 */
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using Evritra.Vantage.ServiceSetup.Eula;
using Evritra.Vantage.ServiceSetup.Setup.Addin;
using Evritra.Vantage.ServiceSetup.Setup.SetupUtil;
using Evritra.Vantage.ServiceSetup.Setup.VanSvc;
using Evritra.Vantage.SetupUtility.Helpers;
using Evritra.Vantage.SetupUtility.Utilities;
using Evritra.VantageService.Utilities;
using Microsoft.Win32;
using Xunit;

namespace Tests
{
    public class InstallerTests
    {
        [Fact]
        public void ServiceCabinetIsUnpackedIntoItsVersionFolder()
        {
            using (var temp = new TempFolder())
            {
                var app = Path.GetDirectoryName(temp.WriteCabinet("app/VantageService.1.2.3.4.cab",
                    temp.Write("files/EvritraVantageService.exe", "service"), temp.Write("files/Helper.dll", "helper")));
                var work = Path.Combine(temp.Path, "work");
                Directory.CreateDirectory(work);
                // installPath is passed by ref, and its starting value is replaced by the folder
                // the service was unpacked to.
                var installPath = ".";

                Assert.True(SvcSetup.ExtractServiceCab(app, work, Path.Combine(temp.Path, "root"), new SetupUtil(), ref installPath));

                var version = Path.Combine(temp.Path, "root", "Evritra", "VantageService", "1.2.3.4");
                // Both paths go through GetFullPath, so relative segments and separators do not
                // affect the comparison.
                Assert.Equal(Path.GetFullPath(version), Path.GetFullPath(installPath));
                Assert.Equal("service", File.ReadAllText(Path.Combine(version, "EvritraVantageService.exe")));
                Assert.Equal("helper", File.ReadAllText(Path.Combine(version, "Helper.dll")));
            }
        }

        [Fact]
        public void AddinCabinetIsUnpackedAndItsInnerCabinetsRenamed()
        {
            using (var temp = new TempFolder())
            {
                // The add-in cab holds two inner cabs and a text file, so the test can tell which
                // files get renamed.
                var app = Path.GetDirectoryName(temp.WriteCabinet("app/Addins.1.0.cab", temp.Write("in/One.cab", "1"), temp.Write("in/Two.cab", "2"), temp.Write("in/readme.txt", "3")));
                // A temp folder under a user folder such as C:\Users\j.cabot keeps its name.
                var work = Path.Combine(temp.Path, "j.cabot", "work");
                Directory.CreateDirectory(work);

                Assert.True(AddinSetup.ExtractAddinCab(app, work));
                // Contents land in an Addins folder under work. Inner .cab files become .7z, and
                // other files keep their names. Names are sorted so directory order does not
                // matter.
                Assert.Equal(new[] { "One.7z", "readme.txt", "Two.7z" }, Directory.GetFiles(Path.Combine(work, "Addins")).Select(Path.GetFileName).OrderBy(name => name));
                // Using work as the app folder makes extraction report false.
                Assert.False(AddinSetup.ExtractAddinCab(work, work));
            }
        }

        [Fact]
        public void LicenseFollowsTheUserLanguageWithEnglishOtherwise()
        {
            // pt-br has its own license text; fr-ca has none and gets the English one.
            Assert.Contains("(pt-br)", EulaHelper.GetEula("pt-br"));
            Assert.Contains("(en)", EulaHelper.GetEula("fr-ca"));

            // The UI culture is thread state, so the finally block restores it and later tests on
            // this thread see the old value.
            var before = Thread.CurrentThread.CurrentUICulture;
            try
            {
                Thread.CurrentThread.CurrentUICulture = new CultureInfo("pt-BR");
                // Mappings differ by language: pt-BR keeps its region, fr-CA drops to fr, es-MX
                // becomes es-la, and cs-CZ becomes cz.
                Assert.Equal("pt-br", OsInfo.PreferredEulaLanguage);
                Thread.CurrentThread.CurrentUICulture = new CultureInfo("fr-CA");
                Assert.Equal("fr", OsInfo.PreferredEulaLanguage);
                Thread.CurrentThread.CurrentUICulture = new CultureInfo("es-MX");
                Assert.Equal("es-la", OsInfo.PreferredEulaLanguage);
                Thread.CurrentThread.CurrentUICulture = new CultureInfo("cs-CZ");
                Assert.Equal("cz", OsInfo.PreferredEulaLanguage);
            }
            finally
            {
                Thread.CurrentThread.CurrentUICulture = before;
            }
        }

        [Fact]
        public void PendingDeleteUnderPathNeedsRebootUntilCancelled()
        {
            const string sessionManager = @"SYSTEM\CurrentControlSet\Control\Session Manager";
            // \??\ is the prefix PendingFileRenameOperations uses. Entries come in source and
            // target pairs, and an empty target means delete at reboot.
            var serviceLog = @"\??\" + VantageConfigUtil.ServiceConfigRoot + @"\Logs\old.log";
            using (var key = Registry.LocalMachine.CreateSubKey(sessionManager))
            {
                // The value holds two pairs: a delete of a log under the service config root and a
                // rename under another folder.
                key.SetValue("PendingFileRenameOperations", new[] { serviceLog, "", @"\??\C:\Other\from.txt", @"C:\Other\to.txt" }, RegistryValueKind.MultiString);
            }

            Assert.True(RebootHelper.NeedRebootDelete(VantageConfigUtil.ServiceConfigRoot));
            // With VantageService replaced by Vantage, the root gives a path the pending log is
            // not under, and it must not count.
            Assert.False(RebootHelper.NeedRebootDelete(VantageConfigUtil.ServiceConfigRoot.Replace("VantageService", "Vantage")));
            Assert.False(RebootHelper.NeedRebootDelete(@"C:\Other"));

            // Cancelling removes only the service's delete pair; the other pair stays, in its
            // order.
            RebootHelper.CancelRebootDeleteForVantageService();
            Assert.False(RebootHelper.NeedRebootDelete(VantageConfigUtil.ServiceConfigRoot));
            using (var key = Registry.LocalMachine.OpenSubKey(sessionManager))
            {
                Assert.Equal(new[] { @"\??\C:\Other\from.txt", @"C:\Other\to.txt" }, (string[])key.GetValue("PendingFileRenameOperations"));
            }
        }
    }
}
