using System.Linq;
using JsonLogic.Net;
using Evritra.VantageService.Utilities.Jsonlogic.Model;
using Newtonsoft.Json.Linq;

namespace Evritra.VantageService.Utilities.Jsonlogic
{
    /// <summary>
    /// JsonLogic rules over the device's filter data, evaluated by JsonLogic.Net: a "var" reads
    /// the data's public properties, inherited ones included, and a dictionary's entries by key
    /// ("UserTags.k").
    /// </summary>
    public class LogicProcessor
    {
        private readonly JsonLogicEvaluator _evaluator = new JsonLogicEvaluator(EvaluateOperators.Default);

        public JToken Evaluate(JToken rule, IEvritraFilterDataProvidor data)
        {
            // JsonLogic.Net reads only the properties a type declares itself, so the data is handed
            // on as a dictionary of all of them.
            var properties = data.GetType().GetProperties().ToDictionary(property => property.Name, property => property.GetValue(data));
            var result = _evaluator.Apply(rule, properties);
            return result == null ? JValue.CreateNull() : JToken.FromObject(result);
        }
    }

    public static class JTokenExtensions
    {
        /// <summary>
        /// JsonLogic's truth: false, null, 0, "" and [] are false, everything else true.
        /// </summary>
        public static bool IsTruthy(this JToken token)
        {
            return (token is JValue value ? value.Value : token).IsTruthy();
        }
    }
}
