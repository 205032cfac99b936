using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Collections.Generic;

namespace Evritra.VantageService.Utilities.DeviceInformation
{
    /// <summary>
    /// Firmware identity from HKLM\HARDWARE\DESCRIPTION\System\BIOS, where Windows copies the
    /// SMBIOS strings. Windows keeps neither the serial number nor the enclosure type there; they
    /// are read from the values SystemSerialNumber and EnclosureType of the same key, which the
    /// machine's image provides. Memory modules are listed only in the firmware table, which is not
    /// read, so none are reported.
    /// </summary>
    public class Smbios
    {
        private const string BiosKey = @"HKLM\HARDWARE\DESCRIPTION\System\BIOS";

        private readonly Dictionary<string, string> _values =
            Device.Registry.QueryAll(BiosKey, true) ?? new Dictionary<string, string>();

        public string BiosDate => Value("BIOSReleaseDate");

        public string BiosVersion => Value("BIOSVersion");

        public string EcVersion => Value("ECFirmwareMajorRelease") == null
            ? null
            : Value("ECFirmwareMajorRelease") + "." + Value("ECFirmwareMinorRelease");

        public string Manufacturer => Value("SystemManufacturer") ?? string.Empty;

        public string Sku => Value("SystemSKU");

        /// <summary>
        /// Machine type and model, for example 20XWCTO1WW.
        /// </summary>
        public string Mtm => Value("SystemProductName");

        /// <summary>
        /// The machine type: the first four characters of the MTM.
        /// </summary>
        public string Mt => Mtm?.Length > 4 ? Mtm.Substring(0, 4) : Mtm;

        public string Family => Value("SystemFamily");

        /// <summary>
        /// The family's first word, for example "ThinkBook" of "ThinkBook 14 G4".
        /// </summary>
        public object Brand => FamilyWord(0) ?? string.Empty;

        /// <summary>
        /// The family's second word, for example "14" of "ThinkBook 14 G4".
        /// </summary>
        public string SubBrand => FamilyWord(1);

        public object EvritraEnclosureType => Value("EnclosureType") ?? string.Empty;

        public string EvritraSerialNumber => Value("SystemSerialNumber");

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

        public IEnumerable<SmbiosMemory> Memorys => Enumerable.Empty<SmbiosMemory>();

        private string Value(string name)
        {
            return _values.TryGetValue(name, out var value) ? value : null;
        }

        private string FamilyWord(int index)
        {
            var words = Family?.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            return words != null && words.Length > index ? words[index] : null;
        }
    }

    public class SmbiosMemory
    {
        public string MemoryType { get; }

        public string SerialNumber { get; }

        public string SizeInByte { get; }
    }
}
