/*
 * Serves the "Utilities.DeviceFilter" contract. "eval" and "calc" parse the payload as a JsonLogic
 * rule and evaluate it against the shared FilterDataSource; calc returns the raw result, and eval
 * returns only its truthiness. "setUserTags" passes a tag dictionary to VantageTagAgent, and
 * "getUserTags" returns the tags FilterDataSource holds. Unknown commands return null.
 */
using System.Collections.Generic;
using Evritra.VantageService.ConfigService;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.Contract;
using Evritra.VantageService.Utilities.DeviceInformation.Tag;
using Evritra.VantageService.Utilities.Jsonlogic;
using Evritra.VantageService.Utilities.SerializeUtil;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Evritra.VantageService.ContractHandler.DeviceFilter
{
    internal static class DeviceFilterResponder
    {
        public const string Contract = "Utilities.DeviceFilter";
        private const string CalcCommand = "calc";
        private const string EvalCommand = "eval";
        private const string SetUserTags = "setUserTags";
        private const string GetUserTags = "getUserTags";

        public static Response HandleContract(string command, string payload)
        {
            switch (command)
            {
                case EvalCommand:
                    return HandleEvalCommand(payload);
                case CalcCommand:
                    return HandleCalcCommand(payload);
                case SetUserTags:
                    return HandleSetUserTagsCommand(payload);
                case GetUserTags:
                    return HandleGetUserTagsCommand(payload);
                default:
                    return null;
            }
        }

        private static Response HandleGetUserTagsCommand(string payload)
        {
            return new Response
            {
                Payload = new UserTags() { Tags = FilterDataSource.GetInstance().UserTags }.ToJson()
            };
        }

        private static Response HandleSetUserTagsCommand(string payload)
        {
            var userTags = UserTags.FromJson(payload);
            // A payload that parses to null, or one without a "tags" object, changes nothing, and
            // an empty Response is still returned.
            if (userTags?.Tags != null)
            {
                VantageTagAgent.SetUserTags(userTags.Tags);
            }
            return new Response();
        }

        private static Response HandleCalcCommand(string payload)
        {
            // JToken.Parse throws on a payload that is not valid JSON, and neither handler catches
            // it.
            var jLogicProcessor = new LogicProcessor();
            var devFilterData = FilterDataSource.GetInstance();
            return new Response
            {
                Payload = new DevFilterResponse()
                {
                    Result = jLogicProcessor.Evaluate(JToken.Parse(payload), devFilterData)
                }.ToJson()
            };
        }

        private static Response HandleEvalCommand(string payload)
        {
            var jLogicProcessor = new LogicProcessor();
            var devFilterData = FilterDataSource.GetInstance();
            return new Response
            {
                Payload = new DevFilterResponse()
                {
                    Result = jLogicProcessor.Evaluate(JToken.Parse(payload), devFilterData).IsTruthy()
                }.ToJson()
            };
        }

        internal class UserTags : Serialization<UserTags>
        {
            [JsonProperty("tags")]
            public Dictionary<string, string> Tags { get; set; }
        }

        private class DevFilterResponse : Serialization<DevFilterResponse>
        {
            [JsonProperty("result")]
            public object Result { get; set; }
        }
    }
}
