/*
 * Answers the DeviceInfo contract's RPC commands by reading hardware, firmware and OS facts from
 * the Device utility and returning them as JSON inside a Response. HandleCommand is the single
 * entry point. Three commands build a snapshot once and serialize it into the payload.
 * Monitor-SystemPerformance instead takes over the call and streams samples through the progress
 * callback until the client stops it. Nothing is cached, so every request queries the device
 * again.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using Evritra.Vantage.RpcCommon;
using Evritra.Vantage.SetupUtility;
using Evritra.VantageService.ContractHandler.DeviceInfo.Contract;
using Evritra.VantageService.ContractHandler.DeviceInfo.Monitor;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.Contract;
using Evritra.VantageService.Utilities.DeviceInformation;

namespace Evritra.VantageService.ContractHandler.DeviceInfo
{
    internal static class DeviceInfoResponder
    {
        public const string Contract = "VantageService.DeviceInfo";

        /// <summary>
        /// Command names are matched exactly by the case-sensitive switch in HandleCommand; any
        /// other string yields 404 CommandNotSupported.
        /// </summary>
        public const string CommandGetDeviceInfo = "Get-DeviceInfo";

        public const string CommandGetDiskInfo = "Get-DiskInfo";

        public const string CommandGetMemoryUsage = "Get-MemoryUsage";

        public const string CommandMonitorSystemPerformance = "Monitor-SystemPerformance";

        /// <summary>
        /// Starts from a success response with code 0 and an empty payload, then either fills the
        /// payload or switches to 404. Exceptions thrown by the getters, such as the disk lookup
        /// finding nothing, are not caught here and reach the caller.
        /// </summary>
        public static Response HandleCommand(string command, string payload, Func<string, RpcCallbackResult> reportProgress)
        {
            var response = new Response
            {
                ErrorCode = 0,
                ErrorDesc = "Succeed",
                Payload = string.Empty,
                Type = ResponseType.Response
            };

            switch (command)
            {
                case CommandGetDeviceInfo:
                    response.Payload = GetMachineInfo().ToJson();
                    break;

                case CommandGetDiskInfo:
                    response.Payload = GetDiskInfo().ToJson();
                    break;

                case CommandGetMemoryUsage:
                    response.Payload = GetMemoryUsage().ToJson();
                    break;

                case CommandMonitorSystemPerformance:
                    // Returns directly because monitoring builds its own progress responses and
                    // final result instead of using the success response above.
                    return MonitorSystemPerformance(payload, reportProgress);

                default:
                    response.ErrorCode = 404;
                    response.ErrorDesc = "CommandNotSupported";
                    break;
            }

            return response;
        }

        /// <summary>
        /// Samples CPU frequency, CPU load and memory once per interval and pushes each sample as a
        /// Progress response, blocking on reportProgress each time. Total memory size is read once
        /// before the loop, while available size is read from the same MemoryUsage object on every
        /// pass. A default Response is returned once the loop ends.
        /// </summary>
        private static Response MonitorSystemPerformance(string payload, Func<string, RpcCallbackResult> reportProgress)
        {
            var memoryUsage = Device.MemoryUsage;
            var total = memoryUsage.TotalSizeInBytes;
            // The payload may ask for another sampling interval; without a positive one it stays
            // at one second.
            var intervalMs = string.IsNullOrEmpty(payload) ? 0 : SystemPerformanceMonitorRequest.FromJson(payload)?.IntervalMs ?? 0;

            var clientResponse = new Response
            {
                Type = ResponseType.Progress,
            };

            using (var cpuLoadMonitor = new PdhPerformanceCounter(@"\Processor Information(_Total)\% Processor Utility"))
            {
                var cpuFreqMonitor = new CpuFrequencyMonitor();
                // Each pass sleeps first, so the first sample arrives one interval after the call.
                // With IntervalMs 500 that is 500 ms; with an empty payload, a null parse result
                // or a value of 0 or less it is 1000 ms.
                while (true)
                {
                    // sleep one interval in order to sample
                    Thread.Sleep(intervalMs > 0 ? intervalMs : 1000);
                    var cpuFrequency = cpuFreqMonitor.Update();
                    var cpuLoadValue = cpuLoadMonitor.NextValue();

                    // CpuLoad is clamped, so a reading of 104.3 is sent as 100.0; lower readings
                    // pass through unchanged.
                    var result = new SystemPerformanceMetrics
                    {
                        CpuGhz = cpuFrequency,
                        CpuLoad = cpuLoadValue > 100.0 ? 100.0 : cpuLoadValue,
                        MemoryUsage = new MemoryUsageInfo { AvaliableSize = (long)memoryUsage.AvaliableSizeInBytes, TotalSizeInBytes = (long)total }
                    };

                    clientResponse.Payload = result.ToString();

                    // block until processed
                    if (!(reportProgress?.Invoke(clientResponse.ToJson()) == 0))
                    {
                        // Any result other than zero stops monitoring, and so does a null
                        // reportProgress, because null == 0 is false.
                        break;
                    }
                }
            }

            return new Response();
        }

        private static MemoryUsageInfo GetMemoryUsage()
        {
            var memoryUsage = Device.MemoryUsage;

            return new MemoryUsageInfo
            {
                AvaliableSize = (long)memoryUsage.AvaliableSizeInBytes,
                TotalSizeInBytes = (long)memoryUsage.TotalSizeInBytes
            };
        }

        /// <summary>
        /// Disks reporting size 0 are dropped before mapping, and FileNotFoundException is thrown
        /// when none remain, so an empty disk list is never returned.
        /// </summary>
        private static DiskInfo GetDiskInfo()
        {
            var disks = Device.Disk.FetchPhysicalDisks().Where(disk => disk.Size != 0).Select(ConvertToPhysicalDisk).ToList();
            if (disks.Count < 1)
            {
                throw new FileNotFoundException("Not able to find disks");
            }

            return new DiskInfo { Disks = disks };
        }

        /// <summary>
        /// Bus and drive types become their string form through interpolation, and sizes are cast
        /// to long. Each partition is mapped the same way, with its drive letter turned into a
        /// string.
        /// </summary>
        private static PhysicalDisk ConvertToPhysicalDisk(Utilities.DeviceInformation.Disk.PhyDisk disk)
        {
            return new PhysicalDisk
            {
                AvaliableSize = (long)disk.AvaliableSize,
                BusType = $"{disk.BusType}",
                DiskType = disk.MediaType,
                DriveType = $"{disk.DriveType}",
                Manufacturer = disk.Manufacturer,
                Model = disk.Model,
                SizeInBytes = (long)disk.Size,
                Partitions = disk.Partitions.Select(partition => new Partition
                {
                    AvaliableSize = (long)partition.AvaliableSize,
                    DriveLetter = $"{partition.DriveLetter}",
                    SizeInBytes = (long)partition.Size,
                })
                .ToList()
            };
        }

        /// <summary>
        /// Combines SMBIOS, processor, OS and the registry tag check into one snapshot. Casing is
        /// normalized: Manufacturer is upper case, while Brand and EnclosureType are lower-case
        /// enum names.
        /// </summary>
        private static MachineInfo GetMachineInfo()
        {
            MachineInfo result = new MachineInfo();
            var smbios = Device.Smbios;

            result.Bios = new BiosInfo
            {
                BiosDate = smbios.BiosDate,
                BiosVersion = smbios.BiosVersion,
                EcVersion = smbios.EcVersion,
                Manufacturer = smbios.Manufacturer.ToUpperInvariant(),
                Sku = smbios.Sku,
                Mtm = smbios.Mtm,
                Mt = smbios.Mt,
                Family = smbios.Family,
                Brand = smbios.Brand.ToString().ToLowerInvariant(),
                SubBrand = smbios.SubBrand,
                EnclosureType = smbios.EvritraEnclosureType.ToString().ToLowerInvariant(),
                SerialNumber = smbios.EvritraSerialNumber
            };

            var list = new List<MemoryInfo>();

            // A null memory list and null entries are skipped. Each size string goes through
            // long.Parse, so a non-numeric value throws FormatException and fails the whole
            // request.
            if (smbios.Memorys != null)
            {
                foreach (var memoryInfo in smbios.Memorys)
                {
                    if (memoryInfo != null)
                    {
                        list.Add(new MemoryInfo
                        {
                            Type = memoryInfo.MemoryType,
                            SerialNumber = memoryInfo.SerialNumber,
                            SizeInBytes = long.Parse(memoryInfo.SizeInByte),
                        });
                    }
                }
            }

            result.Memories = list;

            var processor = Device.Processor;
            result.Cpu = new CpuInfo
            {
                Name = processor.Name,
                AddressWidth = processor.AddressWidth,
                Type = processor.ProcessorType,
                Vendor = processor.Vendor,
            };

            var os = Device.Os;
            // FirstRunDate uses a fixed invariant-culture pattern with a literal T between date
            // and time, so the output does not vary with the service's locale.
            result.Os = new OperatingSystemInfo
            {
                Sku = os.OsSku,
                Bitness = os.OsBitness,
                FirstRunDate = os.FirstRunDate.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture),
                Locale = os.CurrentLocale,
                Geo = os.CurrentGeo,
                Name = os.OsName,
                Version = os.OsFullVersion,
                IsSMode = os.IsSMode,
            };

            result.DeviceId = smbios.EvritraDeviceId;

            result.IsGaming = IsGamingTagExisted();

            return result;
        }

        /// <summary>
        /// Returns whether the Applicability Tags registry key holds a System.Profile.Gaming entry;
        /// a null result from QueryAll counts as not gaming.
        /// </summary>
        private static bool IsGamingTagExisted()
        {
            var tags = Device.Registry.QueryAll(@"HKEY_LOCAL_MACHINE\SOFTWARE\WOW6432Node\Evritra\ImController\Applicability\Tags", true);

            return tags?.ContainsKey("System.Profile.Gaming") ?? false;
        }
    }
}
