// Stand-in for the WinRT package types the suite calls (Windows.Management.Deployment,
// Windows.ApplicationModel). Installed packages are read where Windows lists them in the
// registry: one subkey per package full name under
// HKLM\SOFTWARE\Microsoft\Windows\CurrentVersion\Appx\AppxAllUserStore\Applications, with its
// install folder in the value "Path", and one subkey per user SID under AppxAllUserStore holding
// the full names of that user's packages.
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Win32;

namespace Windows.Management.Deployment
{
    public class PackageManager
    {
        private const string AllUserStore = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Appx\AppxAllUserStore";

        /// <summary>
        /// No privilege is checked here, whereas Windows' FindPackages, which lists the packages of
        /// all users, needs administrator rights.
        /// </summary>
        public IEnumerable<ApplicationModel.Package> FindPackages(string packageFamilyName)
        {
            using (var applications = Registry.LocalMachine.OpenSubKey(AllUserStore + @"\Applications"))
            {
                if (applications == null)
                {
                    return Enumerable.Empty<ApplicationModel.Package>();
                }
                return applications.GetSubKeyNames()
                    .Select(fullName => new ApplicationModel.Package(fullName,
                        applications.OpenSubKey(fullName)?.GetValue("Path") as string))
                    .Where(package => string.Equals(package.Id.FamilyName, packageFamilyName, StringComparison.OrdinalIgnoreCase))
                    .ToList();
            }
        }

        public IEnumerable<PackageUserInformation> FindUsers(string packageFullName)
        {
            using (var store = Registry.LocalMachine.OpenSubKey(AllUserStore))
            {
                if (store == null)
                {
                    return Enumerable.Empty<PackageUserInformation>();
                }
                return store.GetSubKeyNames()
                    .Where(name => name.StartsWith("S-1-", StringComparison.OrdinalIgnoreCase))
                    .Where(sid => store.OpenSubKey(sid + "\\" + packageFullName) != null)
                    .Select(sid => new PackageUserInformation(sid.ToUpperInvariant()))
                    .ToList();
            }
        }
    }

    public class PackageUserInformation
    {
        internal PackageUserInformation(string userSecurityId)
        {
            UserSecurityId = userSecurityId;
        }

        public string UserSecurityId { get; }
    }
}

namespace Windows.ApplicationModel
{
    public class Package
    {
        internal Package(string fullName, string path)
        {
            Id = new PackageId(fullName);
            // path is null here when the package's subkey or its Path value is missing, whereas in
            // Windows an installed package's folder has a path.
            InstalledLocation = new Storage.StorageFolder(path);
        }

        public PackageId Id { get; }

        public Storage.StorageFolder InstalledLocation { get; }
    }

    /// <summary>
    /// Parsed from the full name: Name_Version_Architecture_ResourceId_PublisherId.
    /// </summary>
    public class PackageId
    {
        internal PackageId(string fullName)
        {
            var parts = fullName.Split('_');
            FamilyName = parts[0] + "_" + parts[parts.Length - 1];
            var version = System.Version.Parse(parts[1]);
            Version = new PackageVersion
            {
                Major = (ushort)version.Major,
                Minor = (ushort)version.Minor,
                Build = (ushort)version.Build,
                Revision = (ushort)version.Revision
            };
        }

        public string FamilyName { get; }

        public PackageVersion Version { get; }
    }

    public struct PackageVersion
    {
        public ushort Major;
        public ushort Minor;
        public ushort Build;
        public ushort Revision;
    }
}

namespace Windows.Storage
{
    public class StorageFolder
    {
        internal StorageFolder(string path)
        {
            Path = path;
        }

        public string Path { get; }
    }
}
