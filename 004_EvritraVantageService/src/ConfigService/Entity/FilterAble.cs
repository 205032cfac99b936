/*
 * Base for config entries that carry an optional Jsonlogic filter stored as text in Filter. The
 * same text is exposed as a JSON token for Json.NET and as a CDATA element for XmlSerializer.
 * Applicable evaluates this filter and an optional extra one against shared default data. Both
 * must be truthy. An empty filter counts as true, and one that fails to parse or evaluate counts
 * as false.
 */
using System.Xml;
using System.Xml.Serialization;
using Evritra.VantageService.Utilities.Jsonlogic;
using Evritra.VantageService.Utilities.Jsonlogic.Model;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Evritra.VantageService.ConfigService.Entity
{
    public class FilterAble
    {
        private static readonly LogicProcessor Processor = new LogicProcessor();

        private static readonly IEvritraFilterDataProvidor DataSource = new DefaultFilterData();

        [JsonIgnore]
        [XmlIgnore]
        public string Filter { get; set; }

        [JsonProperty("filter")]
        [XmlIgnore]
        public JToken JFilter
        {
            get => string.IsNullOrWhiteSpace(Filter) ? null : JToken.Parse(Filter);
            // Stored as indented JSON text. A null token clears the filter.
            set => Filter = value?.ToString(Newtonsoft.Json.Formatting.Indented);
        }

        [JsonIgnore]
        [XmlElement("Filter")]
        public XmlCDataSection FilterXmlCData
        {
            get => Filter == null ? null : new XmlDocument().CreateCDataSection(Filter);
            set => Filter = value == null ? null : value.Value;
        }

        public bool Applicable(string extraFilter = null)
        {
            return EvaluateFilter(Filter) && EvaluateFilter(extraFilter);
        }

        private bool EvaluateFilter(string filter)
        {
            if (string.IsNullOrWhiteSpace(filter))
                return true;
            try
            {
                var result = Processor.Evaluate(JToken.Parse(filter), DataSource);
                return result.IsTruthy();
            }
            catch
            {
                return false;
            }
        }
    }
}
