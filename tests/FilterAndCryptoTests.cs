/*
 * Covers the JsonLogic evaluator run over filter data objects, the truthiness rules, chunked RSA
 * encryption, reading a stored time string with a fallback, and exception helpers that walk inner
 * exceptions.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.CryptographyUtil;
using Evritra.VantageService.Utilities.DeviceInformation.Tag;
using Evritra.VantageService.Utilities.ExceptionUtil;
using Evritra.VantageService.Utilities.Jsonlogic;
using Evritra.VantageService.Utilities.Jsonlogic.Model;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests
{
    public class FilterAndCryptoTests
    {
        /// <summary>
        /// Subclassing DefaultFilterData adds properties that rules reach by name through var.
        /// </summary>
        private class SegmentData : DefaultFilterData
        {
            public string Segment { get; set; }

            public string[] UpeTags { get; set; }
        }

        [Fact]
        public void RulesReadDataPropertiesAndUserTags()
        {
            var processor = new LogicProcessor();
            var rule = JToken.Parse("{\"==\":[{\"var\":\"Segment\"},\"SMB\"]}");
            Assert.True(processor.Evaluate(rule, new SegmentData { Segment = "SMB" }).IsTruthy());
            // SMB2 fails the rule, so == compares the whole value, not a prefix.
            Assert.False(processor.Evaluate(rule, new SegmentData { Segment = "SMB2" }).IsTruthy());
            Assert.Equal("SMB", processor.Evaluate(JToken.Parse("{\"var\":\"Segment\"}"), new SegmentData { Segment = "SMB" }).ToString());
            // in tests whether the string is an element of the array property.
            Assert.True(processor.Evaluate(JToken.Parse("{\"in\":[\"x\",{\"var\":\"UpeTags\"}]}"), new SegmentData { UpeTags = new[] { "x" } }).IsTruthy());

            // User tags are set through a static agent, so they are process-wide. The dotted path
            // UserTags.k reaches a tag value even on a plain DefaultFilterData.
            VantageTagAgent.SetUserTags(new Dictionary<string, string> { ["k"] = "v" });
            Assert.Equal("v", processor.Evaluate(JToken.Parse("{\"var\":\"UserTags.k\"}"), new DefaultFilterData()).ToString());
        }

        [Fact]
        public void TruthFollowsJsonLogic()
        {
            // False, null, zero, the empty string and the empty array are falsy; [0] is truthy
            // because for arrays only emptiness counts.
            foreach (var falsy in new[] { "false", "null", "0", "\"\"", "[]" })
            {
                Assert.False(JToken.Parse(falsy).IsTruthy());
            }
            foreach (var truthy in new[] { "true", "1", "\"a\"", "[0]" })
            {
                Assert.True(JToken.Parse(truthy).IsTruthy());
            }
        }

        [Fact]
        public void RsaOutputDecryptsWithPrivateKeyOverSeveralBlocks()
        {
            using (var key = new RSACryptoServiceProvider(1024))
            {
                // 480 UTF-8 bytes, more than one 1024-bit RSA block can carry, so the output spans
                // several blocks.
                var text = string.Concat(Enumerable.Repeat("stack frame ", 40));
                var cipher = Convert.FromBase64String(RsaHelper.Encrypt(text, key.ToXmlString(false), 1024));
                // A 1024-bit key gives 128-byte blocks (1024 / 8), so the ciphertext is a whole
                // number of blocks, and more than one.
                Assert.Equal(0, cipher.Length % 128);
                Assert.True(cipher.Length > 128);
                var plain = new List<byte>();
                for (var offset = 0; offset < cipher.Length; offset += 128)
                {
                    // Each block is decrypted on its own with OAEP padding (true) and the results
                    // are joined in order; getting the text back shows the chunks were cut and
                    // ordered correctly.
                    plain.AddRange(key.Decrypt(cipher.Skip(offset).Take(128).ToArray(), true));
                }
                Assert.Equal(text, Encoding.UTF8.GetString(plain.ToArray()));
            }
        }

        [Fact]
        public void TimeSinceLastUpdateFallsBackWhenMissingOrUnreadable()
        {
            var fallback = TimeSpan.FromHours(365);
            // A null string and an unparseable one both yield the fallback unchanged.
            Assert.Equal(fallback, Utils.GetTimeSpanByNow(null, fallback));
            Assert.Equal(fallback, Utils.GetTimeSpanByNow("not a date", fallback));
            // Written with the en culture. A result of about 3 hours (2.9 to 3.1) shows the string
            // is read back as local time.
            var threeHoursAgo = DateTime.Now.AddHours(-3).ToString(new CultureInfo("en"));
            Assert.InRange(Utils.GetTimeSpanByNow(threeHoursAgo, fallback).TotalHours, 2.9, 3.1);
        }

        [Fact]
        public void StackTraceCoversInnerExceptions()
        {
            try
            {
                try
                {
                    throw new InvalidOperationException("inner");
                }
                catch (Exception inner)
                {
                    throw new ApplicationException("outer", inner);
                }
            }
            catch (Exception ex)
            {
                // The trace names both the outer and the inner exception types, and the en-US
                // translated message is the exception's own message.
                var trace = ex.GetStackTrace();
                Assert.Contains("System.ApplicationException", trace);
                Assert.Contains("System.InvalidOperationException", trace);
                Assert.Equal("outer", ex.GetTranslatedExceptionMessage("en-US"));
            }
        }
    }
}
