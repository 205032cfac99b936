/*
 * Handles local-setting commands: the JSON payload is parsed into a LocalSetting, the command name
 * picks a LocalSettingsDb call, and the result goes back in a direct-return Response, either as
 * JSON or as a lowercase boolean string. The static constructor calls LocalSettingsDb.Setup(null)
 * before the first command runs.
 */
using Evritra.VantageService.LocalSettings;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.Contract;
using Evritra.VantageService.Utilities.Contract.LocalConfig;
using System;

namespace Evritra.VantageService.ContractHandler.AddinSetting
{
    public class AddinSettingResponder
    {
        /// <summary>
        /// Runs once, before the first HandleCommand call, so every command works against a
        /// database that Setup has already prepared.
        /// </summary>
        static AddinSettingResponder()
        {
            LocalSettingsDb.Setup(null);
        }

        /// <summary>
        /// A command name that is not matched still returns success with an empty payload. Any
        /// exception returns error 498 with the message in the description and the payload.
        /// </summary>
        public static Response HandleCommand(string command, string payload)
        {
            var rsp = new Response
            {
                ErrorCode = 0,
                ErrorDesc = "Succeed",
                Payload = string.Empty,
                Type = ResponseType.DirectReturn
            };

            try
            {
                // The payload is parsed for every command, including names that match no case.
                var setting = SerializeUtil.Serialization<LocalSetting>.FromJson(payload);
                switch (command)
                {
                    case "ReadSetting":
                        var value = LocalSettingsDb.ReadSetting(setting);
                        // The value that was read goes back into the request object, so the caller
                        // gets its own key fields echoed with Value filled in.
                        setting.Value = value;
                        rsp.Payload = setting.ToJson();
                        break;
                    case "WriteSetting":
                        var succ = LocalSettingsDb.WriteSetting(setting);
                        // The boolean is sent as text, for example true becomes "true".
                        rsp.Payload = succ.ToString().ToLowerInvariant();
                        break;
                    case "ReadAllSettings":
                        var dict = LocalSettingsDb.ReadAllSettings(setting);
                        var set = new Utilities.Contract.LocalConfig.LocalSettings
                        {
                            AllSettings = dict
                        };
                        rsp.Payload = set.ToJson();
                        break;
                    case "DeleteSetting":
                        LocalSettingsDb.DeleteSetting(setting);
                        // Delete always reports "true"; a failure shows up only as an exception,
                        // which gives the 498 response below.
                        rsp.Payload = bool.TrueString.ToLowerInvariant();
                        break;
                }
            }
            catch (Exception ex)
            {
                LogUtil.Logger.Error(ex.Message);
                // Replaces the preset success values; the payload gets an "exception:" prefix.
                rsp.ErrorCode = 498;
                rsp.ErrorDesc = ex.Message;
                rsp.Payload = "exception:" + ex.Message;
            }

            return rsp;
        }
    }
}
