// ReSharper disable ConvertToAutoPropertyWithPrivateSetter

using System;

namespace WelteMex.Connection;

/// <summary>
/// Plain mutable holder with public fields and no behaviour of its own.
/// </summary>
public class TcpCommand
{
    public string Id;
    public byte CommandId;
    public DateTime Timestamp;
    public Action<string> Command;
    public string Data;
}
