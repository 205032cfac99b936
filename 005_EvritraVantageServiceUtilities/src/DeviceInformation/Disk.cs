using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Evritra.VantageService.Utilities.DeviceInformation
{
    /// <summary>
    /// The fixed volumes that are ready. Without WMI a volume cannot be traced to its physical disk,
    /// so each volume is reported as a disk holding that one partition; the disk's make, model and
    /// bus are not known.
    /// </summary>
    public class Disk
    {
        public IEnumerable<PhyDisk> FetchPhysicalDisks()
        {
            return DriveInfo.GetDrives()
                .Where(drive => drive.DriveType == System.IO.DriveType.Fixed && drive.IsReady)
                .Select(drive => new PhyDisk(drive))
                .ToList();
        }

        public class PhyDisk
        {
            internal PhyDisk(DriveInfo drive)
            {
                Size = (ulong)drive.TotalSize;
                AvaliableSize = (ulong)drive.AvailableFreeSpace;
                MediaType = drive.DriveFormat;
                DriveType = drive.DriveType;
                Partitions = new[] { new PhyPartition(drive) };
            }

            public ulong Size { get; }

            public ulong AvaliableSize { get; }

            public object BusType => null;

            /// <summary>
            /// The file system, for example NTFS.
            /// </summary>
            public string MediaType { get; }

            public object DriveType { get; }

            public string Manufacturer => null;

            public string Model => null;

            public IEnumerable<PhyPartition> Partitions { get; }
        }

        public class PhyPartition
        {
            internal PhyPartition(DriveInfo drive)
            {
                Size = (ulong)drive.TotalSize;
                AvaliableSize = (ulong)drive.AvailableFreeSpace;
                DriveLetter = drive.Name;
            }

            public ulong Size { get; }

            public ulong AvaliableSize { get; }

            public object DriveLetter { get; }
        }
    }
}
