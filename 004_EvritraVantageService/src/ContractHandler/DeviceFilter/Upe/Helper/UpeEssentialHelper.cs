/*
 * Builds the identity and key material for UPE requests. IsDidValid rejects device ids found in a
 * fixed blacklist. GetEssentialFromCred reads the API key and anonymous user id from stored
 * credentials, creating and storing a GUID user id when there is none. RefreshApiKey stamps the
 * current UTC time and runs a hash search on four parallel tasks that share one
 * KeyGeneratorHelper, then copies the winning cnonce and key back. RefreshApiKey also reads
 * ClientAgentId and UpeSalt from the object it is given, and GetEssentialFromCred does not fill
 * those.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;
using Evritra.VantageService.Configurations;
using Evritra.VantageService.ContractHandler.DeviceFilter.Upe.Model;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.DeviceInformation;

namespace Evritra.VantageService.ContractHandler.DeviceFilter.Upe.Helper
{
    /// <summary>
    /// This class consists all methods and objects that helps in fetching UPE essential. 
    /// </summary>
    internal class UpeEssentialHelper
    {
        #region Variables
        /// <summary>
        /// Block size for the search: a task tries the counters base+0 to base+19999, then asks the
        /// shared helper for a new base.
        /// </summary>
        private const ulong CalcUpekeyInterval = 20000;
        /// <summary>
        /// Read once when the type is first used; later changes to the device id are not seen.
        /// </summary>
        private static readonly string Did = DeviceInformation.Device.Smbios.EvritraDeviceId;
        /// <summary>
        /// Keys are compared with the raw device id; the values are only labels for the log
        /// message.
        /// </summary>
        private static readonly Dictionary<string, string> DidBlackList = new Dictionary<String, String>
        {
            {"d0bc89681abe5babb509c67be03206bcdcd7781e785fa3440d88dac23e5a0ff1", "invalid"},
            {"d64220ffa6af1eac4c46659ab93c6a8062c7500021141d4ee5f7e9d469f43012", "INVALID"},
            {"ccd7322af1389e25418ead1130c572a9d360542e497a5438b087c9b5981910cc", "unknown"},
            {"b59336b9122241d79ecc3f7e46e22b8f3ce9ffe574da667b3b14508fd635fbdf", "UNKNOWN"},
            {"55beec46abeef9be4c34f655223f85d711d36cbbe79fbf9d5fbdaa3504e4c7fd", "string.empty"}
        };
        #endregion

        public static bool IsDidValid()
        {
            // A null device id is replaced by one of the blacklisted keys, so a missing id is
            // always reported as invalid.
            var did = Did ?? "55beec46abeef9be4c34f655223f85d711d36cbbe79fbf9d5fbdaa3504e4c7fd";
            if (DidBlackList.ContainsKey(did))
            {
                LogUtil.Logger.Warn("UPE Feature is inapplicable since invalid did: " + DidBlackList[did] + " => " + Did + " ");
                return false;
            }

            return true;
        }

        public UpeEssential GetEssentialFromCred()
        {
            var handler = new CredentialHelper();
            var essential = new UpeEssential
            {
                ApiKey = handler.GetCredential(CredentialHelper.CredNameUpeapiKey),
                AnonUserId = handler.GetCredential(CredentialHelper.CredNameUpeUserId)
            };

            // Only the user id is created when absent; a missing API key stays null.
            if (essential.AnonUserId == null)
            {
                //generate one and set into the credental manager
                essential.AnonUserId = Guid.NewGuid().ToString();
                handler.SetCredential(CredentialHelper.CredNameUpeUserId, essential.AnonUserId);
            }
            //set the did
            essential.DeviceId = Did;
            return essential;
        }

        public UpeEssential RefreshApiKey(UpeEssential upeEssential)
        {
            var userId = upeEssential.AnonUserId;
            var deviceId = upeEssential.DeviceId;
            var upeSalt = upeEssential.UpeSalt;
            var clientAgentId = upeEssential.ClientAgentId;
            // UtcTime is set first and UtcTimeStamp is read after it; that one timestamp goes into
            // the seed and into every result.
            upeEssential.UtcTime = DateTime.UtcNow;
            var timeStamp = upeEssential.UtcTimeStamp;
            // String concatenation turns null parts into empty text; the order salt, timestamp,
            // user id, device id, client agent id is part of the hashed input.
            var staticSeed = upeSalt + timeStamp + userId + deviceId + clientAgentId;
            var helper = new KeyGeneratorHelper(CalcUpekeyInterval);
            var taskList = new List<Task>();
            // The four tasks share the helper: the first to find a hash calls Done, and the others
            // see IsDone on their next pass and stop.
            for (var idx = 0; idx < 4; idx++)
            {
                taskList.Add(Task.Run(() => GenerateApiKey(staticSeed, timeStamp, helper)));
            }

            // There is no timeout; this waits until a key is found or every task has thrown.
            Task.WaitAll(taskList.ToArray());
            // KeyInfo stays null when all tasks failed, and then Cnonce and ApiKey keep their
            // earlier values.
            if (helper.KeyInfo != null)
            {
                upeEssential.Cnonce = helper.KeyInfo.Cnonce;
                upeEssential.ApiKey = helper.KeyInfo.ApiKey;
            }
            return upeEssential;
        }
        private void GenerateApiKey(string staticSeed, string timeStamp, KeyGeneratorHelper generatorhelper)
        {
            try
            {
                ulong counter = 0;
                using var sha512 = System.Security.Cryptography.SHA512.Create();
                var seedBytes = Encoding.UTF8.GetBytes(staticSeed);
                //Get first counter;
                var counterBase = generatorhelper.GetCounterBase();
                while (true)
                {
                    if (generatorhelper.IsDone)
                    {
                        break;
                    }

                    // BitConverter gives the 8 bytes of the ulong in machine byte order, and these
                    // bytes are hashed after the seed bytes.
                    var counterBytes = BitConverter.GetBytes(counterBase + counter);
                    var totalBytes = Utils.Concat(seedBytes, counterBytes);
                    var hash = sha512.ComputeHash(totalBytes);
                    // A hash is accepted when its first 18 bits are zero, two whole bytes plus the
                    // top two bits of the third. That happens about once in 262,144 tries, which
                    // is roughly 13 blocks of 20,000 counters shared across the tasks.
                    if (hash != null && hash[0] == 0 && hash[1] == 0 && ((hash[2] & 0xc0) == 0))
                    {
                        var keyInfo = new ApiKeyInfo
                        {
                            Cnonce = BitConverter.ToString(counterBytes).Replace("-", string.Empty),
                            ApiKey = Utils.BytesToHex(hash),
                            TimeStamp = timeStamp
                        };
                        generatorhelper.Done(keyInfo);
                        break;
                    }

                    // When a block of 20,000 is used up, the local counter resets and a fresh base
                    // comes from the helper, so tasks do not repeat each other's ranges as long as
                    // the helper hands out distinct bases.
                    if (++counter >= CalcUpekeyInterval)
                    {
                        counter = 0;
                        counterBase = generatorhelper.GetCounterBase();
                    }
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error("Create UPE API key failed: " + ex.Message);
            }
        }

    }
}
