/*
 * Data classes that Newtonsoft.Json fills from a JSON-RPC status reply: the envelope's jsonrpc, id
 * and result, the result's platform, state, design and redundancy or emulator flags, and a numeric
 * status code with its text. Each JsonProperty fixes the exact JSON key a property maps to.
 */
using Newtonsoft.Json;

namespace WelteMex.Core;

public class CoreStatus
{
    [JsonProperty("jsonrpc")]
    public string Jsonrpc { get; set; }

    [JsonProperty("id")]
    public string Id { get; set; }

    [JsonProperty("result")]
    public Result Result { get; set; }
}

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
    [JsonProperty("Code")]
    public long Code { get; set; }

    [JsonProperty("String")]
    public string String { get; set; }
}
