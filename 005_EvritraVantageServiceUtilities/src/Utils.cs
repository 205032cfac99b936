using System.Text;

namespace Evritra.VantageService.Utilities
{
    public static class Utils
    {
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
