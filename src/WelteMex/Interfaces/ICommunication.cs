using System;
using System.Collections.Concurrent;
using System.Threading.Tasks;
using WelteMex.Connection;
using WelteMex.Helpers;
using Tcp.NET.Client;

namespace WelteMex.Interfaces;

/// <summary>
/// Contract for one core connection. Commands are keyed by message id, and CoreEvent carries every
/// raw message, which change groups filter by their own Id.
/// </summary>
public interface ICommunication
{
    /// <summary>
    /// Is this object actively connected
    /// </summary>
    bool IsActive { get; set; }
    /// <summary>
    /// Username
    /// </summary>
    string Username { get; set; }
    /// <summary>
    /// Password
    /// </summary>
    string Password { get; set; }
    /// <summary>
    /// Port to which QSys is connected
    /// </summary>
    int Port { get; set; }
    /// <summary>
    /// IpAddress of QSys Core to be connected
    /// </summary>
    string IpAddress { get; set; }
    /// <summary>
    /// Are we attempting to disconnect
    /// </summary>
    bool Disposing { get; set; }
    /// <summary>
    /// How long to wait before the next reconnect attempt
    /// </summary>
    TimeSpan ReconnectDelay { get; set; }
    /// <summary>
    /// Are we connected to QSys
    /// This should be verified before sending any commands
    /// </summary>
    bool Connected { get; set; }
    /// <summary>
    /// How many NoOps have been sent since last response
    /// </summary>
    int NoOpCount { get; set; }
    /// <summary>
    /// Client object to handle connections in QSys
    /// </summary>
    ITcpNETClient Client { get; set; }
    /// <summary>
    /// Container holding any and all commands that are being sent to the Core
    /// </summary>
    ConcurrentDictionary<string, TcpCommand> Commands { get; set; }
    /// <summary>
    /// Time that a command check should occur
    /// </summary>
    DateTime CommandCheckTimeStamp { get; set; }
    /// <summary>
    /// Timer keeping watch on NoOp status
    /// </summary>
    System.Timers.Timer NoOpTimer { get; set; }
    /// <summary>
    /// Connection event with connection status for the core
    /// </summary>
    event EventHandler<GenericEventArgs>? ConnectionEvent;
    /// <summary>
    /// Core event returning raw data received from the core
    /// </summary>
    event EventHandler<CommEventArgs>? CoreEvent;
    /// <summary>
    /// Sending data out to QSys
    /// </summary>
    /// <param name="id">Unique ID for this message</param>
    /// <param name="response">Action to execute if response is desired</param>
    /// <param name="data">data being sent</param>
    /// <returns>Task with completion of the message being sent</returns>
    Task SendData(string id, Action<string>? response, string data);

    /// <summary>
    /// Opens the TCP session using IpAddress and Port.
    /// </summary>
    Task Connect();

    /// <summary>
    /// Closes the session. Disposing marks an intended disconnect so reconnect logic can tell it
    /// apart from a dropped link.
    /// </summary>
    Task Disconnect();

    /// <summary>
    /// Prepares the client before Connect is called.
    /// </summary>
    Task Configure();
    void Dispose();
}
