/*
 * Talks to the UPE cloud service over HTTP and keeps a local copy of its tag data.
 * FetchUpeTagsAsync reads a device's tags with four identity headers. PostRegisterDevice posts the
 * same identity together with a cnonce and timestamp. SaveTagConfig and LoadTagConfig write and
 * read a UpeTagsModel as JSON at a fixed path under the service config root. Every method catches
 * its own exceptions, logs a warning and reports failure through null or a status code, so callers
 * never see a throw.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Evritra.VantageService.Configurations;
using Evritra.VantageService.ContractHandler.DeviceFilter.Upe.Model;
using Evritra.VantageService.Utilities;
using Newtonsoft.Json;

namespace Evritra.VantageService.ContractHandler.DeviceFilter.Upe.Helper
{
    /// <summary>
    /// This class helps for communicating with UPE agent.
    /// </summary>
    internal class UpeAgentHelper
    {
        private const string UpeTagApi = "upe/tag/api/row/tag/user_tags/sn/";
        private const string UpeRegistryApi = "upe/auth/registerDevice";
        private static readonly string ConfigFilePath = VantageConfigUtil.ServiceConfigRoot + "\\SystemData\\Upe\\UpeTags.config";

        public async Task<Tuple<string, HttpStatusCode>> FetchUpeTagsAsync(UpeEssential upeEssential)
        {
            // SwitchingProtocols stays in place when no HTTP response arrives, so a request that
            // throws before a response returns null paired with this code.
            var code = HttpStatusCode.SwitchingProtocols;

            try
            {
                // If any of the four identity fields is missing, no request is sent and the result
                // is an empty string with Unauthorized, unlike the null returned when the request
                // itself fails.
                if(upeEssential?.DeviceId == null || upeEssential.AnonUserId == null || upeEssential.ClientAgentId == null|| upeEssential.ApiKey == null)
                {
                    return new Tuple<string, HttpStatusCode>(string.Empty, HttpStatusCode.Unauthorized);
                }

                // Gives UpeUrlBase + "/upe/tag/api/row/tag/user_tags/sn/" + DeviceId +
                // "?type=all_tag".
                var address = CloudLinks.UpeUrlBase + $"/{UpeTagApi}{upeEssential.DeviceId}?type=all_tag";
                var customHeader = new Dictionary<string, string>
                    {
                        { "anonDeviceId", $"{upeEssential.DeviceId}" },
                        { "anonUserId", $"{upeEssential.AnonUserId}" },
                        { "clientAgentId", $"{upeEssential.ClientAgentId}" },
                        { "apikey", $"{upeEssential.ApiKey}" }
                    };
                var response = await HttpHelper.GetAsync(address, customHeader);
                // The status is read before EnsureSuccessStatusCode, so a non-success reply such
                // as 404 still comes back as the code next to a null body.
                code = response.StatusCode;
                response.EnsureSuccessStatusCode();

                var ret = await response.Content.ReadAsStringAsync();
                ret = ret ?? string.Empty;
                return new Tuple<string, HttpStatusCode>(ret, code);
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Warn("access upe tags api failed, " + ex.Message);
            }

            return new Tuple<string, HttpStatusCode>(null, code);
        }

        public async Task<UpeEssential> PostRegisterDevice(UpeEssential upeEssential)
        {
            try
            {
                // The JSON has two nested objects, auth with the four identity fields and body
                // with cnonce and timestamp; a null upeEssential throws here and the method
                // returns null.
                var result = new
                {
                    auth = new
                    {
                        anonUserId = upeEssential.AnonUserId,
                        anonDeviceId = upeEssential.DeviceId,
                        clientAgentId = upeEssential.ClientAgentId,
                        apikey = upeEssential.ApiKey
                    },
                    body = new
                    {
                        cnonce = upeEssential.Cnonce,
                        timestamp = upeEssential.UtcTimeStamp
                    }
                };
                var address = CloudLinks.UpeUrlBase + "/" + UpeRegistryApi;
                var content = new StringContent(JsonConvert.SerializeObject(result), Encoding.UTF8, "application/json");
                var response = await HttpHelper.PostAsync(address, content);
                response.EnsureSuccessStatusCode();
                // On success the same instance comes back unchanged; null is the only failure
                // signal.
                return upeEssential;
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Warn("upe registry api failed, " + ex.Message);
            }

            return null;
        }

        public void SaveTagConfig(UpeTagsModel modelToSave)
        {
            try
            {
                // The file is written only when the parent folder exists or CreateFolder reports
                // true; otherwise nothing is saved and nothing is logged.
                var saveTargetPath = (new FileInfo(ConfigFilePath)).Directory;
                //create directory if not exist
                if (saveTargetPath != null && FileSystemUtil.SystemSecureFolder.CreateFolder(saveTargetPath.FullName))
                {
                    File.WriteAllText(ConfigFilePath, modelToSave.ToIntentedJson());
                }
            }
            catch (Exception e)
            {
                LogUtil.Logger.Warn("excpetion while saving configModel, " + e.Message);
            }
        }
        public UpeTagsModel LoadTagConfig()
        {
            try
            {
                // A missing file or unreadable JSON is logged and gives null, so callers must
                // treat null as "no saved tags".
                var jsonString = File.ReadAllText(ConfigFilePath);
                return SerializeUtil.Serialization<UpeTagsModel>.FromJson(jsonString);
            }
            catch (Exception e)
            {
                LogUtil.Logger.Warn("failed to Load Config: " + e.Message);
            }

            return null;
        }
    }
}
