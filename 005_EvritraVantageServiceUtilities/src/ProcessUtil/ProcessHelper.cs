using System.Text;

namespace Evritra.VantageService.Utilities.ProcessUtil
{
    public static class ProcessHelper
    {
        /// <summary>
        /// The program file of the process; null when it cannot be opened.
        /// </summary>
        public static string GetProcessFullPath(uint pid)
        {
            var process = NativeMethods.OpenProcess(NativeMethods.ProcessQueryLimitedInformation, false, pid);
            if (process == System.IntPtr.Zero)
            {
                return null;
            }
            try
            {
                var size = 1024u;
                var path = new StringBuilder((int)size);
                return NativeMethods.QueryFullProcessImageName(process, 0, path, ref size) ? path.ToString() : null;
            }
            finally
            {
                NativeMethods.CloseHandle(process);
            }
        }
    }
}
