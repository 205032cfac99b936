using System;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Collections.Generic;

namespace Evritra.VantageService.Utilities.DeviceInformation
{
    /// <summary>
    /// Firmware identity. The BIOS and product strings come from HKLM\HARDWARE\DESCRIPTION\System\BIOS,
    /// where Windows copies them; the serial number, the enclosure type and the memory modules from
    /// the SMBIOS firmware table (GetSystemFirmwareTable 'RSMB').
    /// </summary>
    public class Smbios
    {
        private const string BiosKey = @"HKLM\HARDWARE\DESCRIPTION\System\BIOS";

        private const uint Rsmb = 0x52534D42;
        private const int RawSmbiosHeaderSize = 8;
        private const long Megabyte = 1024 * 1024;

        /// <summary>
        /// SMBIOS names of System Enclosure chassis types (type 3, offset 05h), from 01h.
        /// </summary>
        private static readonly string[] ChassisTypes =
        {
            "Other", "Unknown", "Desktop", "Low Profile Desktop", "Pizza Box", "Mini Tower", "Tower", "Portable",
            "Laptop", "Notebook", "Hand Held", "Docking Station", "All in One", "Sub Notebook", "Space-saving",
            "Lunch Box", "Main Server Chassis", "Expansion Chassis", "SubChassis", "Bus Expansion Chassis",
            "Peripheral Chassis", "RAID Chassis", "Rack Mount Chassis", "Sealed-case PC", "Multi-system chassis",
            "Compact PCI", "Advanced TCA", "Blade", "Blade Enclosure", "Tablet", "Convertible", "Detachable",
            "IoT Gateway", "Embedded PC", "Mini PC", "Stick PC"
        };

        /// <summary>
        /// SMBIOS names of Memory Device types (type 17, offset 12h), from 01h.
        /// </summary>
        private static readonly string[] MemoryTypes =
        {
            "Other", "Unknown", "DRAM", "EDRAM", "VRAM", "SRAM", "RAM", "ROM", "FLASH", "EEPROM", "FEPROM",
            "EPROM", "CDRAM", "3DRAM", "SDRAM", "SGRAM", "RDRAM", "DDR", "DDR2", "DDR2 FB-DIMM", "Reserved",
            "Reserved", "Reserved", "DDR3", "FBD2", "DDR4", "LPDDR", "LPDDR2", "LPDDR3", "LPDDR4",
            "Logical non-volatile device", "HBM", "HBM2", "DDR5", "LPDDR5", "HBM3"
        };

        private readonly Dictionary<string, string> _values =
            Device.Registry.QueryAll(BiosKey, true) ?? new Dictionary<string, string>();

        private readonly List<Structure> _structures = ReadStructures();

        public string BiosDate => Value("BIOSReleaseDate");

        public string BiosVersion => Value("BIOSVersion");

        public string EcVersion => Value("ECFirmwareMajorRelease") == null
            ? null
            : Value("ECFirmwareMajorRelease") + "." + Value("ECFirmwareMinorRelease");

        public string Manufacturer => Value("SystemManufacturer") ?? string.Empty;

        public string Sku => Value("SystemSKU");

        /// <summary>
        /// Machine type and model, for example 21EVCTO1WW.
        /// </summary>
        public string Mtm => Value("SystemProductName");

        /// <summary>
        /// The machine type: the first four characters of the MTM.
        /// </summary>
        public string Mt => Mtm?.Length > 4 ? Mtm.Substring(0, 4) : Mtm;

        public string Family => Value("SystemFamily");

        /// <summary>
        /// The family's first word, for example "EvriBook" of "EvriBook 14 G2".
        /// </summary>
        public object Brand => FamilyWord(0) ?? string.Empty;

        /// <summary>
        /// The family's second word, for example "14" of "EvriBook 14 G2".
        /// </summary>
        public string SubBrand => FamilyWord(1);

        /// <summary>
        /// The chassis type of the System Enclosure (type 3) by its SMBIOS name, for example Notebook.
        /// </summary>
        public object EvritraEnclosureType => Name(ChassisTypes, _structures.FirstOrDefault(s => s.Type == 3)?.Byte(0x05) & 0x7F) ?? string.Empty;

        /// <summary>
        /// The serial number of the System Information (type 1).
        /// </summary>
        public string EvritraSerialNumber => _structures.FirstOrDefault(s => s.Type == 1)?.String(0x07);

        /// <summary>
        /// SHA-256 of the serial number, as 64 lowercase hex digits; null without a serial number.
        /// </summary>
        public string EvritraDeviceId
        {
            get
            {
                var serial = EvritraSerialNumber;
                if (serial == null)
                {
                    return null;
                }
                using (var sha = SHA256.Create())
                {
                    return Utils.BytesToHex(sha.ComputeHash(Encoding.UTF8.GetBytes(serial)));
                }
            }
        }

        /// <summary>
        /// Each installed Memory Device (type 17); a slot of size 0 is empty and skipped.
        /// </summary>
        public IEnumerable<SmbiosMemory> Memorys => _structures.Where(s => s.Type == 17 && s.Word(0x0C) != 0)
            .Select(s => new SmbiosMemory(Name(MemoryTypes, s.Byte(0x12)), s.String(0x18), MemorySize(s).ToString(CultureInfo.InvariantCulture)));

        private string Value(string name)
        {
            return _values.TryGetValue(name, out var value) ? value : null;
        }

        private string FamilyWord(int index)
        {
            var words = Family?.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            return words != null && words.Length > index ? words[index] : null;
        }

        private static string Name(string[] names, int? value)
        {
            return value > 0 && value <= names.Length ? names[value.Value - 1] : null;
        }

        /// <summary>
        /// Size (0Ch): FFFFh unknown, 7FFFh in Extended Size (1Ch, MB), else MB, or KB with bit 15 set.
        /// </summary>
        private static long MemorySize(Structure memory)
        {
            var size = memory.Word(0x0C);
            if (size == 0xFFFF)
            {
                return 0;
            }
            if (size == 0x7FFF)
            {
                return (memory.DWord(0x1C) & 0x7FFFFFFF) * Megabyte;
            }
            return (size & 0x8000) != 0 ? (size & 0x7FFF) * 1024L : size * Megabyte;
        }

        /// <summary>
        /// The structures of the firmware table after its RawSMBIOSData header: each a formatted
        /// area of the length its second byte gives, then its strings, ended by two zero bytes.
        /// The end-of-table structure (type 127) ends the list.
        /// </summary>
        private static List<Structure> ReadStructures()
        {
            var structures = new List<Structure>();
            var size = NativeMethods.GetSystemFirmwareTable(Rsmb, 0, null, 0);
            var table = new byte[size];
            if (size == 0 || NativeMethods.GetSystemFirmwareTable(Rsmb, 0, table, size) != size)
            {
                return structures;
            }
            var offset = RawSmbiosHeaderSize;
            while (offset + 4 <= table.Length && table[offset] != 127)
            {
                var strings = Math.Min(offset + table[offset + 1], table.Length);
                var end = strings;
                while (end + 1 < table.Length && (table[end] != 0 || table[end + 1] != 0))
                {
                    end++;
                }
                structures.Add(new Structure(table, offset, strings - offset, Encoding.ASCII.GetString(table, strings, end - strings).Split('\0')));
                offset = end + 2;
            }
            return structures;
        }

        private class Structure
        {
            private readonly byte[] _formatted;
            private readonly string[] _strings;

            public Structure(byte[] table, int offset, int length, string[] strings)
            {
                _formatted = new byte[length];
                Array.Copy(table, offset, _formatted, 0, length);
                _strings = strings;
            }

            public byte Type => _formatted[0];

            public byte? Byte(int offset) => offset < _formatted.Length ? _formatted[offset] : (byte?)null;

            public int Word(int offset) => offset + 2 <= _formatted.Length ? BitConverter.ToUInt16(_formatted, offset) : 0;

            public long DWord(int offset) => offset + 4 <= _formatted.Length ? BitConverter.ToUInt32(_formatted, offset) : 0;

            /// <summary>
            /// The string a byte numbers from 1; 0 is none.
            /// </summary>
            public string String(int offset)
            {
                var index = Byte(offset) ?? 0;
                return index > 0 && index <= _strings.Length ? _strings[index - 1] : null;
            }
        }
    }

    public class SmbiosMemory
    {
        internal SmbiosMemory(string memoryType, string serialNumber, string sizeInByte)
        {
            MemoryType = memoryType;
            SerialNumber = serialNumber;
            SizeInByte = sizeInByte;
        }

        public string MemoryType { get; }

        public string SerialNumber { get; }

        public string SizeInByte { get; }
    }
}
