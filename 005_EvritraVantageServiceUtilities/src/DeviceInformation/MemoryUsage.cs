/*
 * Reads total and available physical memory in bytes from ComputerInfo once, in the constructor;
 * the values never change afterwards, so a fresh reading needs a new instance.
 */
using Microsoft.VisualBasic.Devices;

namespace Evritra.VantageService.Utilities.DeviceInformation
{
    /// <summary>
    /// Physical memory at the time of construction.
    /// </summary>
    public class MemoryUsage
    {
        public MemoryUsage()
        {
            var info = new ComputerInfo();
            TotalSizeInBytes = info.TotalPhysicalMemory;
            AvaliableSizeInBytes = info.AvailablePhysicalMemory;
        }

        public ulong TotalSizeInBytes { get; }

        public ulong AvaliableSizeInBytes { get; }
    }
}
