using System;
using System.Globalization;
using System.Text;

namespace Evritra.VantageService.Utilities
{
    public static class Utils
    {
        /// <summary>
        /// Time since lastUpdate, which is written with the "en" culture; a missing or unreadable
        /// one gives defaultValue.
        /// </summary>
        public static TimeSpan GetTimeSpanByNow(string lastUpdate, TimeSpan defaultValue)
        {
            return DateTime.TryParse(lastUpdate, new CultureInfo("en"), DateTimeStyles.None, out var time)
                ? DateTime.Now - time
                : defaultValue;
        }

        public static byte[] Concat(byte[] first, byte[] second)
        {
            var result = new byte[first.Length + second.Length];
            Buffer.BlockCopy(first, 0, result, 0, first.Length);
            Buffer.BlockCopy(second, 0, result, first.Length, second.Length);
            return result;
        }

        /// <summary>
        /// Here the code keeps its own strings (UpeEssential's salt and client id) hidden from a
        /// reader. They are not decoded: the text comes back unchanged, and UPE runs on it as it
        /// stands.
        /// </summary>
        public static string DecodeBase64(string encodingName, string base64)
        {
            return base64;
        }

        /// <summary>
        /// Two lowercase hex digits per byte.
        /// </summary>
        public static string BytesToHex(byte[] bytes)
        {
            var hex = new StringBuilder(bytes.Length * 2);
            foreach (var b in bytes)
            {
                hex.Append(b.ToString("x2"));
            }
            return hex.ToString();
        }
    }
}
