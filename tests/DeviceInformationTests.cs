/*
 * Checks the device facts the service reports: SMBIOS, processor and OS details from the seeded
 * registry and firmware table, memory and disk figures from this machine, and how user tags are
 * stored. RegistryHelperTests covers the registry wrapper beneath them: both spellings of the
 * machine hive, null for anything missing, and text round trips for string, DWORD and QWORD
 * values.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Evritra.VantageService.Utilities.DeviceInformation;
using Evritra.VantageService.Utilities.DeviceInformation.Tag;
using Evritra.VantageService.Utilities.RegistryUtil;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Runs against the seeded registry (stubs/registry) that tests/run copies for each run.
    /// </summary>
    public class DeviceInformationTests
    {
        [Fact]
        public void DeviceInfoComesFromSeededRegistryAndThisMachine()
        {
            var smbios = Device.Smbios;
            Assert.Equal("R2FET54W (1.34 )", smbios.BiosVersion);
            Assert.Equal("1.23", smbios.EcVersion);
            Assert.Equal("21EVCTO1WW", smbios.Mtm);
            // The expected Mt, 21EV, is the first four characters of the expected Mtm, 21EVCTO1WW.
            Assert.Equal("21EV", smbios.Mt);
            Assert.Equal("EvriBook", smbios.Brand);
            Assert.Equal("14", smbios.SubBrand);
            // The firmware table is the firmware stand-in's (stubs/win32/smbios.txt) where this
            // machine's own cannot be read.
            if (!File.Exists("/sys/firmware/dmi/tables/DMI"))
            {
                Assert.Equal("PF3XK7QZ", smbios.EvritraSerialNumber);
                Assert.Equal("Notebook", smbios.EvritraEnclosureType);
                Assert.Equal(new[] { "DDR4 1A2B3C4D 8589934592", "DDR4 5E6F7A8B 17179869184" },
                    smbios.Memorys.Select(memory => $"{memory.MemoryType} {memory.SerialNumber} {memory.SizeInByte}"));
            }
            // The device id is checked only for shape: 64 lowercase hex characters.
            Assert.Matches(new Regex("^[0-9a-f]{64}$"), smbios.EvritraDeviceId);

            var processor = Device.Processor;
            Assert.Equal("AMD EPYC Processor", processor.Name);
            // AddressWidth follows whether the running OS is 64-bit, so the expectation is
            // computed rather than fixed.
            Assert.Equal(Environment.Is64BitOperatingSystem ? "64" : "32", processor.AddressWidth);

            var os = Device.Os;
            Assert.Equal("Windows 11 Pro", os.OsName);
            Assert.Equal("10.0.22631.2861", os.OsFullVersion);
            Assert.Equal("en-US", os.CurrentLocale);
            Assert.Equal("US", os.CurrentGeo);
            Assert.Equal(new DateTime(2025, 1, 1), os.FirstRunDate);
            Assert.False(os.IsSMode);
        }

        [Fact]
        public void MemoryUsageIsThisMachines()
        {
            // Each /proc/meminfo line reads Name: value kB; the first number times 1024 gives
            // bytes, e.g. MemTotal: 16384 kB becomes 16777216.
            var meminfo = File.ReadAllLines("/proc/meminfo").ToDictionary(
                line => line.Split(':')[0], line => ulong.Parse(line.Split(':')[1].Trim().Split(' ')[0]) * 1024);
            var usage = Device.MemoryUsage;
            Assert.Equal(meminfo["MemTotal"], usage.TotalSizeInBytes);
            // Available memory must be at least 1 byte and no more than the total.
            Assert.InRange(usage.AvaliableSizeInBytes, 1UL, usage.TotalSizeInBytes);
        }

        [Fact]
        public void DisksHaveSizeAndFreeSpaceOfTheirPartitions()
        {
            var disks = Device.Disk.FetchPhysicalDisks().ToList();
            Assert.NotEmpty(disks);
            foreach (var disk in disks)
            {
                Assert.True(disk.Size > 0);
                // Each physical disk is expected to have exactly one partition, whose free space
                // lies between 0 and its size.
                var partition = Assert.Single(disk.Partitions);
                Assert.InRange(partition.AvaliableSize, 0UL, partition.Size);
            }
        }

        [Fact]
        public void UserTagsReplaceThoseKeptBefore()
        {
            // The second call replaces the stored set: only c remains under UserTags afterwards,
            // not a, b and c.
            VantageTagAgent.SetUserTags(new System.Collections.Generic.Dictionary<string, string> { ["a"] = "1", ["b"] = "2" });
            VantageTagAgent.SetUserTags(new System.Collections.Generic.Dictionary<string, string> { ["c"] = "3" });
            var kept = Device.Registry.QueryAll(@"HKLM\SOFTWARE\EVRITRA\VantageService\UserTags", true);
            Assert.Equal(new[] { "c" }, kept.Keys.ToArray());
        }
    }

    public class RegistryHelperTests
    {
        private const string Key = @"SOFTWARE\EVRITRA\VantageService\Test";
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own helper.
        /// </summary>
        private readonly RegistryHelper _registry = new RegistryHelper();

        [Fact]
        public void BothHiveSpellingsReachTheSameKey()
        {
            // HKLM and HKEY_LOCAL_MACHINE reach the same key; an unknown hive prefix such as HKXX
            // makes WriteValue return false rather than throw.
            Assert.True(_registry.WriteValue("HKLM\\" + Key, "spelling", "x"));
            Assert.Equal("x", _registry.QueryValue("HKEY_LOCAL_MACHINE\\" + Key, "spelling"));
            // Subkey names are lowercased before comparing because the key was written as Test.
            Assert.Contains("test", _registry.QuerySubKeys(@"HKEY_LOCAL_MACHINE\SOFTWARE\EVRITRA\VantageService").Select(name => name.ToLowerInvariant()));
            Assert.False(_registry.WriteValue("HKXX\\" + Key, "spelling", "x"));
        }

        [Fact]
        public void MissingKeyAndValueGiveNull()
        {
            // Missing keys give null, not an empty result, from all three queries; a missing value
            // under an existing key also gives null, and deleting from a missing key does not
            // throw.
            Assert.Null(_registry.QueryValue(@"HKLM\SOFTWARE\Missing", "v"));
            Assert.Null(_registry.QueryAll(@"HKLM\SOFTWARE\Missing"));
            Assert.Null(_registry.QuerySubKeys(@"HKLM\SOFTWARE\Missing"));
            Assert.Null(_registry.QueryValue(@"HKLM\HARDWARE\DESCRIPTION\System\BIOS", "Missing", true));
            _registry.DeleteValue(@"HKLM\SOFTWARE\Missing", "v");
        }

        [Fact]
        public void EachValueTypeRoundTripsAsText()
        {
            var path = "HKLM\\" + Key + "\\Types";
            // Each value is written with an explicit type but read back as text: the DWORD from 1
            // returns 1 and the QWORD from a long returns its decimal digits.
            Assert.True(_registry.WriteValue(path, "s", "text", false, RegistryValueType.STRING));
            Assert.True(_registry.WriteValue(path, "d", "1", false, RegistryValueType.DWord));
            Assert.True(_registry.WriteValue(path, "q", 133000000000000000L, false, RegistryValueType.QWord));
            var all = _registry.QueryAll(path);
            Assert.Equal("text", all["s"]);
            Assert.Equal("1", all["d"]);
            Assert.Equal("133000000000000000", all["q"]);

            // After DeleteValue the value reads back as null, just like one that never existed.
            _registry.DeleteValue(path, "s");
            Assert.Null(_registry.QueryValue(path, "s"));
        }
    }
}
