using Evritra.VantageService.Utilities.RegistryUtil;

namespace Evritra.VantageService.Utilities.DeviceInformation
{
    /// <summary>
    /// What this machine is, read the way Windows keeps it: registry values, then the .NET APIs.
    /// Each read is fresh.
    /// </summary>
    public class Device
    {
        public static RegistryHelper Registry { get; } = new RegistryHelper();

        public static Tag.DeviceTag Tag => new Tag.DeviceTag();

        public static OperatingSystem Os => new OperatingSystem();

        public static Smbios Smbios => new Smbios();

        public static Processor Processor => new Processor();

        public static MemoryUsage MemoryUsage => new MemoryUsage();

        public static Disk Disk { get; } = new Disk();
    }
}
