using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;

namespace BriveMex.JRPC
{
    public static class JrpcHelpers
    {
        /// <summary>
        /// Each request gets a new GUID string, which SendData also receives with the callback.
        /// </summary>
        public static string NewId()
        {
            return Guid.NewGuid().ToString();
        }

        /// <summary>
        /// Params go under the key params, converted to a JSON token first.
        /// </summary>
        public static string GetRequestString(string id, string method, object parameters)
        {
            var packet = new
            {
                jsonrpc = "2.0",
                method = method,
                id = id,
                @params = JToken.FromObject(parameters)
            };

            return JsonConvert.SerializeObject(packet);
        }
    }
}
