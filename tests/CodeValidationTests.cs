/*
 * Checks the code-validation helpers: a SHA-256 hash of one file, a BLAKE3 digest over several
 * files taken in order, XML signature checks that report why they fail, assembly and package
 * signature checks, and package-name helpers. Inside a ServiceSwitch.CvOff() scope the checks
 * reject unsigned or badly signed input, while the same calls outside it return true, so each test
 * asserts its failures inside the scope and the pass after it. SignWithTestKey supplies signed XML
 * from a certificate file in the Data folder.
 */
using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;
using Evritra.Vantage.Utilities.CVHelper;
using Evritra.Vantage.Utilities.CVHelper.Validation;
using Evritra.VantageService.Utilities.WinRTHelper;
using Xunit;

namespace Tests
{
    public class CodeValidationTests
    {
        [Fact]
        public void Sha256OfFilePassesAndOneChangedByteFails()
        {
            using (var temp = new TempFolder())
            {
                var file = temp.Write("f.bin", "abc");
                // This is the hex digest of the three bytes abc the file holds; rewriting them as
                // abd changes one byte and must fail.
                const string sha256 = "BA7816BF8F01CFEA414140DE5DAE2223B00361A396177A9CB410FF61F20015AD";
                Assert.True(CvHelper.CheckFileHash(file, sha256));
                File.WriteAllText(file, "abd");
                Assert.False(CvHelper.CheckFileHash(file, sha256));
            }
        }

        [Fact]
        public void Blake3OverFilesInOrderPassesAndOneChangedByteFails()
        {
            using (var temp = new TempFolder())
            {
                var first = temp.Write("a.dll", "a");
                var second = temp.Write("b.dll", "bc");
                // The digest covers the contents joined in the order given: a then bc is abc and
                // matches, while bc then a is bca and does not.
                const string blake3OfAbc = "6437b3ac38465133ffb63b75273a8db548c558465d79db03fd359c6cd5bd9d85";
                Assert.True(CvHelper.CheckFileSumBlake3(new[] { first, second }, blake3OfAbc));
                Assert.False(CvHelper.CheckFileSumBlake3(new[] { second, first }, blake3OfAbc));
                File.WriteAllText(second, "bd");
                Assert.False(CvHelper.CheckFileSumBlake3(new[] { first, second }, blake3OfAbc));
            }
        }

        [Fact]
        public void XmlReasonsTellUnsignedBrokenAndUntrustedSignerApart()
        {
            var signed = SignWithTestKey("<Config><Url>https://a.example</Url></Config>");
            using (ServiceSwitch.CvOff())
            {
                // An intact signature from a certificate the helper does not accept is reported as
                // not trusted; text edited after signing is reported as broken, and XML with no
                // signature as not signed.
                Assert.False(CvHelper.IsXmlStringTrusted(signed, out var untrusted));
                Assert.Contains("not trusted", untrusted);

                Assert.False(CvHelper.IsXmlStringTrusted(signed.Replace("a.example", "b.example"), out var broken));
                Assert.Contains("broken", broken);

                Assert.False(CvHelper.IsXmlStringTrusted("<Config/>", out var unsigned));
                Assert.Contains("not signed", unsigned);
            }
            Assert.True(CvHelper.IsXmlStringTrusted("<Config/>", out _));
        }

        [Fact]
        public void UnsignedFileIsNotTrustedUnlessCvIsDisabled()
        {
            var unsigned = typeof(CvHelper).Assembly.Location;
            using (ServiceSwitch.CvOff())
            {
                Assert.False(CvHelper.IsAssemblyTrusted(unsigned, out var details));
                Assert.Contains("no valid signature", details);
                // ValidatePackage judges the folder holding the assembly and agrees with the
                // single-file result both inside and outside the scope.
                Assert.False(PackageValidator.ValidatePackage(Path.GetDirectoryName(unsigned)));
            }
            Assert.True(CvHelper.IsAssemblyTrusted(unsigned, out _));
            Assert.True(PackageValidator.ValidatePackage(Path.GetDirectoryName(unsigned)));
        }

        [Fact]
        public void PackageNamesAndInstalledVersion()
        {
            // A package full name has the form name_version_architecture_resourceId_publisherId,
            // here with an empty resource id; the family name keeps only name and publisher id.
            Assert.Equal("Name_pubid", WinRtUtil.PackageFamilyNameFromFullName("Name_1.2.3.4_x64__pubid"));
            // GetAppxVersion gives the installed version for a package family name and null for
            // one that is not installed.
            Assert.Equal("10.2311.5.0", new UapAppModel().GetAppxVersion("E046963F.EvritraCompanion_k1h2ywk1493x8"));
            Assert.Null(new UapAppModel().GetAppxVersion("E046963F.Absent_k1h2ywk1493x8"));
        }

        private static string SignWithTestKey(string xml)
        {
            var certificate = new X509Certificate2(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data", "test-signer.pfx"), "");
            var document = new XmlDocument { PreserveWhitespace = true };
            document.LoadXml(xml);
            // The certificate's private key signs, and the empty reference URI makes the signature
            // cover the whole document.
            var signedXml = new SignedXml(document) { SigningKey = certificate.PrivateKey };
            var reference = new Reference(string.Empty);
            // The enveloped transform leaves the Signature element out of its own digest; without
            // it, appending the signature would change the signed content.
            reference.AddTransform(new XmlDsigEnvelopedSignatureTransform());
            signedXml.AddReference(reference);
            signedXml.KeyInfo = new KeyInfo();
            // The certificate goes into KeyInfo so the signer can be read from the signed document
            // itself.
            signedXml.KeyInfo.AddClause(new KeyInfoX509Data(certificate));
            signedXml.ComputeSignature();
            document.DocumentElement.AppendChild(document.ImportNode(signedXml.GetXml(), true));
            return document.OuterXml;
        }
    }
}
