using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;

namespace WelteMex.JRPC
{
    /// <summary>
    /// A JRPC Payload sent back from the Core's default named controls with data in a JRPC Payload 
    /// </summary>
    public class JrpcSetResponse
    {
        /// <summary>
        /// JRPC Version
        /// </summary>
        [JsonProperty("jsonrpc")]
        public string Jsonrpc { get; set; }
        /// <summary>
        /// The JRPC result containing the set command result. (returns true or false if supported)
        /// </summary>
        [JsonProperty("result")]
        [JsonConverter(typeof(ResultDataConverter))]
        public object Result { get; set; }

        /// <summary>
        /// The returned id to match with the corresponding Base id.
        /// </summary>
        [JsonProperty("id")]
        public string Id { get; set; }
        /// <summary>
        /// JRPC Error if there is one
        /// </summary>
        [JsonProperty("error")]
        public JrpcError Error { get; set; }
    }

    /// <summary>
    /// Converts result data into the proper format for system rx. 
    /// </summary>
    public class ResultDataConverter : JsonConverter
    {
        /// <summary>
        /// Serialize object to Rx readable format.
        /// </summary>
        /// <param name="writer"></param>
        /// <param name="value"></param>
        /// <param name="serializer"></param>
        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            // Writes the value unchanged, so a bool or string read below serializes back as
            // itself.
            serializer.Serialize(writer, value);
        }
        /// <summary>
        /// Deserialize Core response.
        /// </summary>
        /// <param name="reader"></param>
        /// <param name="objectType"></param>
        /// <param name="existingValue"></param>
        /// <param name="serializer"></param>
        /// <returns></returns>
        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            // Only a JSON boolean stays typed. Every other result becomes text: a string token
            // gives its value without quotes, 5 gives "5", and an object or array gives its JSON
            // text.
            var jsonObject = JToken.Load(reader);

            if (jsonObject.Type == JTokenType.Boolean)
            {
                return jsonObject.ToObject<bool>(serializer);
            }
            return jsonObject.ToString();
        }

        /// <summary>
        /// Determines if the object conversion will be acceptable for 
        /// </summary>
        /// <param name="objectType"></param>
        /// <returns></returns>
        public override bool CanConvert(Type objectType)
        {
            // This is consulted only when the converter is registered on a serializer. Through the
            // attribute on Result it applies regardless.
            return objectType == typeof(object);
        }
    }
}
