using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;

namespace WelteMex.JRPC
{
    /// <summary>
    /// Helper Class for creating JRPC Commands to send to the Core.
    /// </summary>
    public static class JrpcHelpers
    {
        /// <summary>
        /// Generates a new guid for ids. 
        /// </summary>
        /// <returns>New unique id string in Guid format for JRPC commands.</returns>
        public static string NewId() => Guid.NewGuid().ToString();

        /// <summary>
        /// Builds the request string to send to the core.
        /// Note: You may format the json yourself, this is a built in helper.
        /// </summary>
        /// <param name="id">Unique message id.</param>
        /// <param name="method">JRPC Command</param>
        /// <param name="parameters">c# Object of parameter</param>
        /// <returns>Json String</returns>
        public static string GetRequestString(string id, string method, object parameters)
        {
            // @params escapes the C# keyword so that the JSON key is "params". For example, ("1",
            // "StatusGet", new { }) yields
            // {"jsonrpc":"2.0","method":"StatusGet","id":"1","params":{}}.
            var packet = new
            {
                jsonrpc = "2.0",
                method,
                id,
                @params = JToken.FromObject(parameters)
            };
            return JsonConvert.SerializeObject(packet);
        }
    }
}
