/*
 * Holds the payload fields of an AppX deployment log record, filled by position from the record's
 * property list. The shown caller reads only Operation and PackageFullName.
 */
using System.Collections.Generic;
using System.Diagnostics.Eventing.Reader;

namespace Evritra.VantageService.EventPump.KnownEventSource
{
    internal class AppxDeploymentStopArgs
    {
        public DeploymentOperation Operation { get; set; }

        public string PackageFullName { get; set; }

        public string Path { get; set; }

        public string MountPoint { get; set; }

        public TargetPlatform Platform { get; set; }

        public bool IsSystemVolume { get; set; }

        public string StorateId { get; set; }

        public bool IsCentenial { get; set; }

        public int PackageType { get; set; }

        public bool IsPackageEncrypted { get; set; }

        public DeploymentOptions Options { get; set; }

        public bool IsStreamingPackage { get; set; }

        public bool IsRelatedSet { get; set; }

        public bool IsPackageUsingBdc { get; set; }

        public string MainPackageFamilyName { get; set; }

        public string CallingProcess { get; set; }

        /// <summary>
        /// Maps indexes 0 to 15 straight onto properties, so the record's property order must match
        /// this order exactly. No conversion is attempted: a list shorter than 16 entries throws on
        /// indexing, and a boxed value whose type does not fit its cast throws
        /// InvalidCastException. Either exception reaches ProcessRecord before its bookmark is
        /// saved.
        /// </summary>
        public static AppxDeploymentStopArgs FromEventLogProperties(IList<EventProperty> properties)
        {
            return new AppxDeploymentStopArgs
            {
                Operation = (DeploymentOperation) properties[0].Value,
                PackageFullName = (string) properties[1].Value,
                Path = (string) properties[2].Value,
                MountPoint = (string) properties[3].Value,
                Platform = (TargetPlatform) properties[4].Value,
                IsSystemVolume = (bool) properties[5].Value,
                StorateId = (string) properties[6].Value,
                IsCentenial = (bool) properties[7].Value,
                PackageType = (int) properties[8].Value,
                IsPackageEncrypted = (bool) properties[9].Value,
                Options = (DeploymentOptions) properties[10].Value,
                IsStreamingPackage = (bool) properties[11].Value,
                IsRelatedSet = (bool) properties[12].Value,
                IsPackageUsingBdc = (bool) properties[13].Value,
                MainPackageFamilyName = (string) properties[14].Value,
                CallingProcess = (string) properties[15].Value
            };
        }
    }
}
