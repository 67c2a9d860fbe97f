using System.Collections.Generic;
using Newtonsoft.Json;

namespace WelteMex.JRPC
{
    /// <summary>
    /// The object that contains the string, value, and position of a control
    /// </summary>
    public class JrpcControl
    {
        /// <summary>
        /// The name of the named control. Used to reference in setCommand
        /// </summary>
        public string Name { get; set; }
        /// <summary>
        /// Only expected to be populated with NamedComponent/Control pairs
        /// </summary>
        [JsonProperty("String")]
        public string StringValue { get; set; }
        /// <summary>
        /// Response Only, this is what is expressed from the Core
        /// </summary>
        public double Value { get; set; }
        
        /// <summary>
        /// Response Only, this is what is expressed from the Core
        /// </summary>
        public double Position { get; set; }
        
        /// <summary>
        /// Response Only, This list describes all of the possible states of a named control.
        /// </summary>
        [JsonProperty("Strings")]
        public List<string> Strings { get; set; }
    }
}
