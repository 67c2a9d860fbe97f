/*
 * Event arguments mirroring a JSON-RPC notification: version, method name and parameters.
 */
using System;

namespace WelteMex.Events;

public class ChangeGroupResponse : EventArgs
{
    public string jsonrpc { get; set; }
    public string method { get; set; }
    public Params @params { get; set; }
}
