/*
 * Checks code before it is used: sums of files, and signatures on XML documents and on signed
 * files. The XML and file checks first consult Bypassed, then verify the signature itself
 * (SignedXml or WinVerifyTrust), then pass the signer's certificate to IsTrustedSigner, which
 * builds its chain and matches its organization against Maker. The hash checks compare hex digests
 * without regard to letter case and do not consult the switch. The out strings carry either the
 * signer's subject or the reason for a refusal, for callers to log.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.DeviceInformation;
using Org.BouncyCastle.Crypto.Digests;

namespace Evritra.Vantage.Utilities.CVHelper.Validation
{
    /// <summary>
    /// Code validation: file sums, signed XML documents and Authenticode-signed files. A signature
    /// is trusted when its certificate chain builds to a root this machine trusts and the signer is
    /// the product's maker (IsTrustedSigner). The debug switch DisableCV under the service's
    /// registry key, which only an administrator can write, makes the signature checks pass.
    /// </summary>
    public static class CvHelper
    {
        /// <summary>
        /// Both switches, DisableCV and InternalHost, are read as values under this key through
        /// Device.Registry.
        /// </summary>
        private const string ServiceKey = @"HKLM\SOFTWARE\EVRITRA\VantageService";
        /// <summary>
        /// Matched against the O= part of the signer certificate's subject.
        /// </summary>
        private const string Maker = "Evritra";

        /// <summary>
        /// The file's SHA-256 equals the hex hash.
        /// </summary>
        public static bool CheckFileHash(string filePath, string hash)
        {
            // The file is hashed as a stream, so its size does not matter; a missing file makes
            // File.OpenRead throw instead of returning false.
            using (var sha = SHA256.Create())
            using (var file = File.OpenRead(filePath))
            {
                // Case is ignored, so an upper- or lower-case hex hash matches the same digest.
                return string.Equals(Utils.BytesToHex(sha.ComputeHash(file)), hash, StringComparison.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// One BLAKE3 sum over the files' contents, in the order given, equals the hex hash.
        /// </summary>
        public static bool CheckFileSumBlake3(IEnumerable<string> filePaths, string blake3Hash)
        {
            // One digest runs across every file, so the result equals BLAKE3 of their contents
            // joined in the given order; reordering the files changes it.
            var digest = new Blake3Digest();
            var buffer = new byte[81920];
            foreach (var path in filePaths)
            {
                using (var file = File.OpenRead(path))
                {
                    int read;
                    // Only the bytes actually read are fed in, so the last, shorter chunk of each
                    // file is not padded.
                    while ((read = file.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        digest.BlockUpdate(buffer, 0, read);
                    }
                }
            }
            // The output buffer is sized from the digest itself.
            var sum = new byte[digest.GetDigestSize()];
            digest.DoFinal(sum, 0);
            return string.Equals(Utils.BytesToHex(sum), blake3Hash, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The document carries an enveloped signature over the whole document that verifies with
        /// the certificate in its KeyInfo, and that certificate is trusted.
        /// </summary>
        public static bool IsXmlStringTrusted(string xml, out string reason)
        {
            if (Bypassed("XML document"))
            {
                reason = "CV is disabled";
                return true;
            }
            try
            {
                // Whitespace is part of the signed bytes; dropping it on load would change the
                // canonical form and make CheckSignature fail.
                var document = new XmlDocument { PreserveWhitespace = true };
                document.LoadXml(xml);
                // Only a Signature element that is a direct child of the root counts, and the
                // first such one is used; signatures nested deeper are ignored.
                var signature = document.DocumentElement?.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl)
                    .OfType<XmlElement>().FirstOrDefault(element => element.ParentNode == document.DocumentElement);
                if (signature == null)
                {
                    reason = "the document is not signed";
                    return false;
                }
                var signedXml = new SignedXml(document);
                signedXml.LoadXml(signature);
                // The first X.509 certificate found in KeyInfo is used as the signer.
                var certificate = signedXml.KeyInfo.OfType<KeyInfoX509Data>()
                    .SelectMany(data => data.Certificates.OfType<X509Certificate2>()).FirstOrDefault();
                // A reference with an empty Uri is required, so the signature covers the whole
                // document and not just a part of it. The true argument makes CheckSignature
                // verify only the signature math, and the chain is then checked by
                // IsTrustedSigner.
                if (certificate == null || !signedXml.SignedInfo.References.OfType<Reference>().Any(reference => reference.Uri == string.Empty)
                    || !signedXml.CheckSignature(certificate, true))
                {
                    reason = "the signature is broken";
                    return false;
                }
                return IsTrustedSigner(certificate, out reason);
            }
            catch (Exception ex) when (ex is XmlException || ex is CryptographicException)
            {
                reason = "the document cannot be checked: " + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// The file carries an Authenticode signature that Windows verifies, by a trusted signer.
        /// The details name the signer, or say why the file is not trusted.
        /// </summary>
        public static bool IsAssemblyTrusted(string filePath, out string details, object reserved = null)
        {
            // When the switch is on, the warning names the file that passed without checks.
            if (Bypassed(filePath))
            {
                details = "CV is disabled";
                return true;
            }
            // WinVerifyTrust runs with no UI, and its result is taken as is: any non-zero value
            // means refusal.
            var status = NativeMethods.VerifyFile(filePath);
            if (status != 0)
            {
                // X8 prints the status's 32-bit pattern, so negative codes appear as eight hex
                // digits.
                details = $"{filePath} has no valid signature (0x{status:X8})";
                return false;
            }
            // The signer's certificate is read from the signature embedded in the file.
            var certificate = new X509Certificate2(X509Certificate.CreateFromSignedFile(filePath));
            return IsTrustedSigner(certificate, out details);
        }

        public static bool ShouldBypassCv()
        {
            // Only the exact string "1" turns checks off; any other value, or no value, leaves
            // them on.
            return Device.Registry.QueryValue(ServiceKey, "DisableCV") == "1";
        }

        /// <summary>
        /// A vendor-internal test machine, marked like the CV switch by the value InternalHost under
        /// the service's registry key.
        /// </summary>
        public static bool IsInternalHost()
        {
            // The same rule as DisableCV: only the exact value "1" counts.
            return Device.Registry.QueryValue(ServiceKey, "InternalHost") == "1";
        }

        /// <summary>
        /// Logs a warning each time the switch lets something through, so skipped checks show in
        /// the log.
        /// </summary>
        private static bool Bypassed(string what)
        {
            if (!ShouldBypassCv())
            {
                return false;
            }
            LogUtil.Logger.Warn("CV is disabled, " + what + " is trusted without checking");
            return true;
        }

        private static bool IsTrustedSigner(X509Certificate2 certificate, out string reason)
        {
            using (var chain = new X509Chain())
            {
                // The chain is built with X509Chain's default policy and disposed right after;
                // failing to reach a root the machine accepts ends the check.
                if (!chain.Build(certificate))
                {
                    reason = "the signer " + certificate.Subject + " is not trusted: its chain does not build to a trusted root";
                    return false;
                }
            }
            // The subject is split on commas and each part trimmed, so "CN=Build, O=Evritra"
            // passes while a subject without an exact O=Evritra part, ignoring case, does not.
            if (!certificate.Subject.Split(',').Any(part => part.Trim().Equals("O=" + Maker, StringComparison.OrdinalIgnoreCase)))
            {
                reason = "the signer " + certificate.Subject + " is not trusted: it is not " + Maker;
                return false;
            }
            // On success the reason carries the subject, which IsAssemblyTrusted hands out as its
            // details.
            reason = certificate.Subject;
            return true;
        }

        private static class NativeMethods
        {
            private static readonly Guid GenericVerifyV2 = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");
            private static readonly IntPtr InvalidHandleValue = new IntPtr(-1);
            private const uint UiNone = 2;
            private const uint RevokeNone = 0;
            private const uint ChoiceFile = 1;
            private const uint StateActionVerify = 1;
            private const uint StateActionClose = 2;

            /// <summary>
            /// WinVerifyTrust's answer for the file: 0 when the signature verifies.
            /// </summary>
            public static int VerifyFile(string filePath)
            {
                // The struct's Unicode CharSet marshals FilePath as a UTF-16 string pointer.
                var fileInfo = new WintrustFileInfo
                {
                    StructSize = (uint)Marshal.SizeOf(typeof(WintrustFileInfo)),
                    FilePath = filePath
                };
                // WintrustData holds the file info only as a pointer, so it is copied to unmanaged
                // memory first.
                var fileInfoPointer = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WintrustFileInfo)));
                try
                {
                    // False because the block is fresh and holds no earlier structure to free.
                    Marshal.StructureToPtr(fileInfo, fileInfoPointer, false);
                    var data = new WintrustData
                    {
                        StructSize = (uint)Marshal.SizeOf(typeof(WintrustData)),
                        UiChoice = UiNone,
                        RevocationChecks = RevokeNone,
                        UnionChoice = ChoiceFile,
                        File = fileInfoPointer,
                        StateAction = StateActionVerify
                    };
                    // Copied to a local because WinVerifyTrust takes the action by ref.
                    var action = GenericVerifyV2;
                    var result = WinVerifyTrust(InvalidHandleValue, ref action, ref data);
                    // A second call with the close action releases the state the verify call left
                    // in StateData; its own result is ignored, and the verify result is returned.
                    data.StateAction = StateActionClose;
                    WinVerifyTrust(InvalidHandleValue, ref action, ref data);
                    return result;
                }
                finally
                {
                    // DestroyStructure frees the string StructureToPtr allocated for FilePath
                    // before the block itself is freed; being in finally, both run even if the
                    // call throws.
                    Marshal.DestroyStructure(fileInfoPointer, typeof(WintrustFileInfo));
                    Marshal.FreeHGlobal(fileInfoPointer);
                }
            }

            [DllImport("wintrust.dll", CharSet = CharSet.Unicode)]
            private static extern int WinVerifyTrust(IntPtr window, ref Guid action, ref WintrustData data);

            /// <summary>
            /// Sequential layout keeps the fields in the order WinVerifyTrust reads them;
            /// reordering them breaks the call.
            /// </summary>
            [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
            private struct WintrustFileInfo
            {
                public uint StructSize;
                public string FilePath;
                public IntPtr File;
                public IntPtr KnownSubject;
            }

            [StructLayout(LayoutKind.Sequential)]
            private struct WintrustData
            {
                public uint StructSize;
                public IntPtr PolicyCallbackData;
                public IntPtr SipClientData;
                public uint UiChoice;
                public uint RevocationChecks;
                public uint UnionChoice;
                public IntPtr File;
                public uint StateAction;
                public IntPtr StateData;
                public IntPtr UrlReference;
                public uint ProvFlags;
                public uint UiContext;
                public IntPtr SignatureSettings;
            }
        }
    }
}
