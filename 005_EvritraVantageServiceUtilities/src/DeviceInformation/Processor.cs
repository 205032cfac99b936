using System;

namespace Evritra.VantageService.Utilities.DeviceInformation
{
    /// <summary>
    /// The first processor as Windows describes it under HKLM\HARDWARE\DESCRIPTION\System\
    /// CentralProcessor\0, and the machine's architecture from the system environment.
    /// </summary>
    public class Processor
    {
        private const string ProcessorKey = @"HKLM\HARDWARE\DESCRIPTION\System\CentralProcessor\0";

        public string Name => Device.Registry.QueryValue(ProcessorKey, "ProcessorNameString", true)?.Trim();

        public string Vendor => Device.Registry.QueryValue(ProcessorKey, "VendorIdentifier", true);

        /// <summary>
        /// Family, model and stepping, for example "Intel64 Family 6 Model 140 Stepping 1".
        /// </summary>
        public string ProcessorType => Device.Registry.QueryValue(ProcessorKey, "Identifier", true);

        public string AddressWidth => Environment.Is64BitOperatingSystem ? "64" : "32";

        /// <summary>
        /// AMD64, x86, ARM64 or ARM.
        /// </summary>
        public string ProcessorArchitecture => Device.Registry.QueryValue(
            @"HKLM\SYSTEM\CurrentControlSet\Control\Session Manager\Environment", "PROCESSOR_ARCHITECTURE", true);
    }
}
