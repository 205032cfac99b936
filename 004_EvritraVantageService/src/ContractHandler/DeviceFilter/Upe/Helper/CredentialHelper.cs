/*
 * Stores, reads and deletes named secrets as UTF-8 text files, one file per name, in a Vault
 * folder under the service config root. Every operation swallows its exceptions. GetCredential
 * returns null on any failure, and SetCredential and RemoveCredential fail without notice.
 */
using Evritra.VantageService.Utilities;
using System;
using System.Text;

namespace Evritra.VantageService.ContractHandler.DeviceFilter.Upe.Helper
{
    class CredentialHelper
    {
        /// <summary>
        /// The trailing backslash lets a credential name be appended directly to form the file
        /// path.
        /// </summary>
        static readonly string CredentialFolder = VantageConfigUtil.ServiceConfigRoot + "\\SystemData\\Vault\\";

        public const string CredNameUpeapiKey = "UPEAPIKey";

        public const string CredNameUpeUserId = "UPEUserID";

        public string GetCredential(string credName)
        {
            string result = null;
            try
            {
                result = System.IO.File.ReadAllText(CredentialFolder + credName, System.Text.Encoding.UTF8);
            }
            catch (Exception)
            {
            }
            return result;
        }

        public void SetCredential(string credName, string credSecret)
        {
            try
            {
                // The secret is written only when the folder helper reports success, so a false
                // result also drops the write without notice.
                if (FileSystemUtil.SystemSecureFolder.CreateFolderSystemAccessOnly(CredentialFolder))
                {
                    System.IO.File.WriteAllText(CredentialFolder + credName, credSecret, System.Text.Encoding.UTF8);
                }
            }
            catch (Exception)
            {
            }
        }

        public void RemoveCredential(string key)
        {
            try
            {
                System.IO.File.Delete(CredentialFolder + key);
            }
            catch (Exception)
            {
            }
        }
    }
}
