/*
 * Newtonsoft.Json shapes of a JSON-RPC reply whose result is a list of components, each with its
 * id, name, type, properties and controls; the JsonProperty names fix the exact keys that are
 * read.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace WelteMex.Component
{
    public class JProperty
    {
        [JsonProperty("Name")]
        public string Name { get; set; }
        [JsonProperty("Value")]
        public string Value { get; set; }
        [JsonProperty("PrettyName")]
        public string PrettyName { get; set; }

    }

    public class JResult
    {
        [JsonProperty("Properties")]
        public List<JProperty> Properties { get; set; }
        [JsonProperty("ID")]
        public string ID { get; set; }
        [JsonProperty("Name")]
        public string Name { get; set; }
        [JsonProperty("Type")]
        public string Type { get; set; }
        /// <summary>
        /// Typed object, so whatever JSON this key holds is kept as Newtonsoft's own token instead
        /// of failing to bind.
        /// </summary>
        [JsonProperty("Controls")]
        public object Controls { get; set; }
        [JsonProperty("ControlSource")]
        public int ControlSource { get; set; }

    }

    public class ComponentsJson
    {
        [JsonProperty("jsonrpc")]
        public string jsonrpc { get; set; }
        [JsonProperty("result")]
        public List<JResult> result { get; set; }
        [JsonProperty("id")]
        public string id { get; set; }
    }
}
