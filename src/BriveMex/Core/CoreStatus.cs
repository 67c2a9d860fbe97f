#pragma warning disable 1591

namespace BriveMex.Core
{
    using Newtonsoft.Json;

    /// <summary>
    /// The JsonProperty attributes name the reply keys, so renaming a C# property does not change
    /// what is read.
    /// </summary>
    public class CoreStatus
    {
        [JsonProperty("jsonrpc")]
        public string Jsonrpc { get; set; }

        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("result")]
        public Result Result { get; set; }
    }

    /// <summary>
    /// Platform, state and design details of the core, with Status nested inside.
    /// </summary>
    public class Result
    {
        [JsonProperty("Platform")]
        public string Platform { get; set; }

        [JsonProperty("State")]
        public string State { get; set; }

        [JsonProperty("DesignName")]
        public string DesignName { get; set; }

        [JsonProperty("DesignCode")]
        public string DesignCode { get; set; }

        [JsonProperty("IsRedundant")]
        public bool IsRedundant { get; set; }

        [JsonProperty("IsEmulator")]
        public bool IsEmulator { get; set; }

        [JsonProperty("Status")]
        public Status Status { get; set; }
    }

    public class Status
    {
        /// <summary>
        /// The code is read as a long alongside its text.
        /// </summary>
        [JsonProperty("Code")]
        public long Code { get; set; }

        [JsonProperty("String")]
        public string String { get; set; }
    }
}
