/*
 * Pairs a request id and its data with the callback that handles the reply string.
 */
using System;

namespace WelteMex.Models;
public class SendDataMessage
{
    public string Id { get; set; }
    public Action<string> Response { get; set; }
    public string Data { get; set; }

    public SendDataMessage(string id, Action<string> res, string data)
    {
        Id = id;
        Response = res;
        Data = data;
    }
}
