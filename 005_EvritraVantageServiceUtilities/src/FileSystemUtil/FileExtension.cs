using System.IO;

namespace Evritra.VantageService.Utilities.FileSystemUtil
{
    public static class FileExtension
    {
        /// <summary>
        /// Copies through streams, replacing the destination; exceptions go to the caller.
        /// </summary>
        public static void StreamingCopy(this string sourcePath, string destinationPath)
        {
            using (var source = new FileStream(sourcePath, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (var destination = new FileStream(destinationPath, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                source.CopyTo(destination);
            }
        }
    }
}
