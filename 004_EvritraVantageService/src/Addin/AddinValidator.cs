/*
 * Checks an add-in folder before use. PackageMetaData.xml must pass CvHelper's XML trust check.
 * The assemblies it lists must then match either its Blake3 checksum or their per-file SHA-256
 * hashes. Every file is opened before it is checked. When the folder passes, those streams stay
 * open in _trustedAddins, which keeps writers out, and the folder is accepted from then on without
 * rechecking. ReleaseAllFileStream closes the streams and forgets every folder.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Evritra.Vantage.Utilities.CVHelper.Validation;
using Evritra.VantageService.AutoUpdate.Updater;
using Evritra.VantageService.ConfigService;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.SerializeUtil;
using static Evritra.VantageService.AutoUpdate.Updater.PackageMetadata;

namespace Evritra.VantageService.Addin
{
    public static class AddinValidator
    {
        /// <summary>
        /// Only the presence of the "forceSHA256" setting counts, not its value. It is read once,
        /// when the class initializes.
        /// </summary>
        private static readonly bool ForceSha256;

        /// <summary>
        /// Keyed by the folder's full path without a trailing backslash.
        /// </summary>
        private static ConcurrentDictionary<string, List<FileStream>> _trustedAddins =
            new ConcurrentDictionary<string, List<FileStream>>();

        static AddinValidator()
        {
            ForceSha256 = VantageConfigService.Instance.Settings.ContainsKey("forceSHA256");
        }

        /// <summary>
        /// Wraps ValidateAddinFolder: any exception is logged and reported as false.
        /// </summary>
        public static bool ValidateAddin(string destinationPath)
        {
            try
            {
                ValidateAddinFolder(destinationPath);
                return true;
            }
            catch (Exception e)
            {
                LogUtil.Logger.Warn("exception during ValidateAddin " + e.Message);
            }

            return false;
        }

        public static void ValidateAddinFolder(string destinationPath)
        {
            DirectoryInfo dir = new DirectoryInfo(destinationPath);
            // Trimming makes "C:\A\" and "C:\A" the same key.
            var fullPath = dir.FullName.TrimEnd('\\');

            if (!dir.Exists)
            {
                throw new DirectoryNotFoundException("Directory " + fullPath + " does not exist");
            }

            if (_trustedAddins.ContainsKey(fullPath))
            {
                return;
            }

            List<FileStream> fList = new List<FileStream>();
            bool trusted = false;
            using (new DisposeAction(
                () =>
                {
                    // This runs on leaving the using block, even after an exception. Because
                    // trusted is set only as the last step, any failure closes every opened
                    // stream, and only success stores them.
                    if (trusted)
                    {
                        _trustedAddins[fullPath] = fList;
                    }
                    else
                    {
                        foreach (var item in fList)
                        {
                            item.Dispose();
                        }
                    }
                }))
            {
                var path = fullPath + "\\PackageMetaData.xml";

                // The metadata is locked before it is read, so the checked text is what stays
                // held.
                fList.Add(File.OpenRead(path));

                string metadata = File.ReadAllText(path);
                if (!CvHelper.IsXmlStringTrusted(metadata, out var details))
                {
                    throw new Exception("PackageMetadata not trusted, " + fullPath + "\\PackageMetaData.xml, " +
                                        details);
                }

                PackageMetadata packageMetadata = Serialization<PackageMetadata>.FromXml(metadata);
                Assembly[] assemblies = packageMetadata.Assemblies;

                // A missing assembly file makes OpenRead throw, which fails the folder.
                fList.AddRange(assemblies.Select(it => File.OpenRead(fullPath + "\\" + it.Name)));

                // With a checksum and no force, only Blake3 runs. With a checksum and force, both
                // checks run. Without a checksum, only SHA-256 runs.
                var b3Hash = packageMetadata.CheckSum;
                if (b3Hash != null)
                {
                    ValidateBlake3Hash(fullPath, assemblies, b3Hash);
                }

                if (ForceSha256 || b3Hash == null)
                {
                    ValidateSha256Hashes(fullPath, assemblies);
                }

                trusted = true;
            }
        }

        public static void ReleaseAllFileStream()
        {
            // The new empty map is swapped in before the old streams are closed, so later
            // validations start fresh.
            var target = _trustedAddins;
            _trustedAddins = new ConcurrentDictionary<string, List<FileStream>>();

            foreach (var fileList in target.Values)
            {
                foreach (var fileStream in fileList)
                {
                    fileStream.Dispose();
                }
            }

            target.Clear();
        }

        /// <summary>
        /// Checks each listed assembly against its own hash and throws on the first mismatch.
        /// </summary>
        private static void ValidateSha256Hashes(string destinationPath, Assembly[] assemblies)
        {
            var sw = Stopwatch.StartNew();
            foreach (Assembly assembly in assemblies)
            {
                string path = destinationPath + "\\" + assembly.Name;
                if (!CvHelper.CheckFileHash(path, assembly.Hash))
                {
                    throw new Exception("File " + path + " Modified after deployed to the system!");
                }
            }
            sw.Stop();
            LogUtil.Logger.Info($"Addin:{destinationPath} SHA256  check cost {sw.ElapsedMilliseconds} ms\n");
        }

        private static void ValidateBlake3Hash(string destinationPath, Assembly[] assemblies, string b3Hash)
        {
            var sw = Stopwatch.StartNew();
            // One checksum covers all assemblies together, passed in metadata order.
            if (!CvHelper.CheckFileSumBlake3(assemblies.Select(assembly => destinationPath + "\\" + assembly.Name),
                b3Hash))
            {
                throw new Exception("Addin " + destinationPath + " Blake3 Modified after deployed to the system!");
            }

            sw.Stop();
            LogUtil.Logger.Info($"Addin:{destinationPath} Blake3 check cost {sw.ElapsedMilliseconds} ms");
        }
    }
}
