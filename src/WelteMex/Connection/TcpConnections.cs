/*
 * Keeps one TCP client connected to a single core, sends JSON-RPC requests over it and routes the
 * replies. Configure builds the pending-command table and the client, and Connect then starts a
 * dataflow loop that checks the link every ReconnectDelay and reconnects when it is down. Requests
 * sent with a callback are stored by id in Commands, and JsonParse removes and invokes the
 * callback when a reply with that id arrives. EngineStatus and ChangeGroup.Poll notifications go
 * out through CoreEvent, while the connection handlers switch IsActive and Connected, run a
 * 30-second NoOp keepalive and report changes through ConnectionEvent.
 */
using System;
using System.Collections.Concurrent;
using System.ComponentModel.DataAnnotations;
using System.Diagnostics;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Threading.Tasks.Dataflow;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PHS.Networking.Enums;
using WelteMex.ChangeGroup;
using WelteMex.Error_Codes;
using Serilog;
using Tcp.NET.Client;
using Tcp.NET.Client.Events.Args;
using Tcp.NET.Client.Models;
using JToken = Newtonsoft.Json.Linq.JToken;
using WelteMex.Helpers;
using WelteMex.JRPC;
using WelteMex.Methods;
using WelteMex.Models;
using Timer = System.Timers.Timer;

// ReSharper disable InconsistentNaming
// ReSharper disable SuggestBaseTypeForParameterInConstructor

namespace WelteMex.Connection;

/// <summary>
/// One connection to one core. Sends the commands the controller hands to the aggregator while
/// active, and raises CoreEvent and ConnectionEvent with itself as sender.
/// </summary>
internal class TcpConnections : Interfaces.ICommunication
{
    private static readonly ILogger _logger = Log.ForContext(typeof(TcpConnections));
    public string Username { get; set; }
    public string Password { get; set; }
    public bool Disposing { get; set; } = false;
    public bool IsActive { get; set; }
    public bool Connected { get; set; }

    // From the Control Config
    public string IpAddress { get; set; }
    public int Port { get; set; } = 1710;
    /// <summary>
    /// Both events start with an empty handler, so raising them with no subscribers never throws a
    /// null reference.
    /// </summary>
    public event EventHandler<CommEventArgs> CoreEvent = (sender, e) => { };

    public event EventHandler<GenericEventArgs> ConnectionEvent = (sender, e) => { };

    public int NoOpCount { get; set; }

    public ITcpNETClient Client { get; set; }

    // Client
    public ConcurrentDictionary<string, TcpCommand> Commands { get; set; }

    public DateTime CommandCheckTimeStamp { get; set; }
    /// <summary>
    /// Time between the start of one link check and the start of the next in the loop built by
    /// CreateNeverEndingTask.
    /// </summary>
    public TimeSpan ReconnectDelay { get; set; } = TimeSpan.FromSeconds(65);
    public System.Timers.Timer NoOpTimer { get; set; }
    private string JsonBuffer { get; set; }
    private CancellationTokenSource _reconnectLoop;

    /// <summary>
    /// The constructor wires up subscriptions only; Commands and Client stay null until Configure
    /// runs, so Configure has to come before Connect or SendData.
    /// </summary>
    public TcpConnections(string ipAddress, TaldezaController core, Interfaces.IEventAggregator aggregator)
    {
        IpAddress = ipAddress;
        aggregator.Subscribe<InterCoreCommunication>(OnInterCoreCommunication);
        core.RegenerateChangeGroups += (sender, e) => RegenerateChangeGroup();
    }

    private void OnInterCoreCommunication(InterCoreCommunication message)
    {
        // Commands from the aggregator are dropped, not queued, while the link is down, because
        // IsActive is true only between a connect event and the next disconnect or error.
        if (IsActive) SendData(message.Command.Id, message.Command.Response, message.Command.Data);
    }

    public Task Configure()
    {
        Commands = new ConcurrentDictionary<string, TcpCommand>();
        CreateClient();
        return Task.CompletedTask;
    }

    private void CreateClient()
    {
        // Every client built here gets the same three handlers, and ClientOnConnectionError
        // detaches them before it replaces the client, so no handler is attached twice.
        Client = new TcpNETClient(
            new ParamsTcpClient(
                IpAddress,
                Port,
                char.MinValue.ToString(),
                "",
                false,
                false,
                false,
                "ping",
                "pong",
                false,
                null
            )
        );

        // Setup Event Handlers
        Client.MessageEvent += ClientOnReceivedData;
        Client.ConnectionEvent += ClientOnConnected;
        Client.ErrorEvent += ClientOnConnectionError;
    }

    public Task Connect()
    {
        Disposing = false;
        // Cancelling the previous loop first means repeated Connect calls leave only one reconnect
        // loop running.
        _reconnectLoop?.Cancel();
        var cancelTokenSource = _reconnectLoop = new CancellationTokenSource();
        ITargetBlock<DateTimeOffset> neverEndingTask = CreateNeverEndingTask(
            async now =>
            {
                await CheckReconnect();
            }, cancelTokenSource.Token);
        // The first post fires a check at once; after that the block reposts to itself after each
        // delay.
        neverEndingTask.Post(DateTimeOffset.Now);
        return Task.CompletedTask;
    }

    private async Task CheckReconnect()
    {
        try
        {
            if (Disposing) return;
            _logger.Debug("[{IpAddress}:{Port}] Checking TALDEZA Status", IpAddress, Port);
            // A client that is both connected and running needs nothing; an exception thrown while
            // inspecting it falls through to a reconnect attempt, just as a down link does.
            if (Client is {Connection.TcpClient.Connected: true, IsRunning : true}) return;
        }
        catch (Exception e)
        {
            _logger.Debug(e, "Check Connection Error");
        }

        await BeginReconnectCheck();
    }

    private async Task BeginReconnectCheck()
    {
        try
        {
            _logger.Debug("[{IpAddress}:{Port}] Attempting to Reconnect...", IpAddress, Port);
            // The Client property is read fresh on each attempt, so a client rebuilt by
            // ClientOnConnectionError is the one that gets connected.
            await Client.ConnectAsync();
        }
        catch (Exception e)
        {
            _logger.Error(e, "[{IpAddress}:{Port}] Error with Reconnect", IpAddress, Port);
        }
    }

    public Task Disconnect()
    {
        // Cancelling the loop stops automatic reconnection, whereas DisconnectAsync leaves the
        // loop running, so the next check reconnects.
        _reconnectLoop?.Cancel();
        return Client.DisconnectAsync();
    }
    public async Task DisconnectAsync()
    {
        try
        {
            await Client.DisconnectAsync();
        }
        catch (Exception e)
        {
            _logger.Error(e, "Disconnection from {IpAddress} Error", IpAddress);
        }
    }

    private void CleanupCommandQueue()
    {
        // Dropping all pending entries also drops their callbacks, so replies to requests sent
        // before a reconnect are never delivered.
        NoOpCount = 0;
        Commands.Clear();
    }

    public Task SendData(string id, Action<string> response, string data)
    {
        try
        {
            // If a response has been provided, save the value to the response
            if (response != null)
            {
                // Check every minute if there are stale commands in the queue
                if (CommandCheckTimeStamp < DateTime.Now.AddMinutes(-1))
                {
                    CommandCheckTimeStamp = DateTime.Now;
                    // Get Stale Commands
                    var staleCommands = Commands.Where(c => c.Value.Timestamp < DateTime.Now.AddMinutes(-2)).Select(c => c.Key);
                    foreach (var staleCommand in staleCommands)
                    {
                        Commands.TryRemove(staleCommand, out _);
                    }

                    // If there are a lot of commands, log that
                    if (Commands.Count > 500)
                    {
                        _logger.Warning("Waiting Commands is greater than 500, currently at {Count}", Commands.Count);
                    }
                }

                // If an id is already pending, the first callback is kept and the new one is
                // ignored, although the data is still sent.
                if (!Commands.ContainsKey(id))
                    Commands.TryAdd(id, new TcpCommand {Id = id, Command = response, Timestamp = DateTime.Now});
            }

            _logger.Debug("Sending Data {Data} with Commands length of {CommandsLength}", data, Commands.Count);

            // The inner overload logs and swallows its own send errors, so the returned task does
            // not fault on a failed send.
            return SendData(Encoding.ASCII.GetBytes(data)); // Send the data
        }
        catch (Exception e)
        {
            _logger.Error(e, "Error Sending Data");
        }
        return Task.CompletedTask;
    }

    public void Dispose()
    {
        // Setting Disposing makes any check already running return early; Connect clears the flag
        // again.
        Disposing = true;
        _reconnectLoop?.Cancel();
        NoOpTimer?.Stop();
        Client.Dispose();
    }

    private async Task SendData(byte[] data)
    {
        try
        {
            await Client.SendAsync(data);
        }
        catch (Exception e)
        {
            _logger.Error(e, "Error Sending Data {Data}", data);
        }
    }

    private void ClientOnConnectionError(object sender, TcpErrorClientEventArgs args)
    {
        _logger.Error(args.Exception, "Error Connecting to Client, recreating client");
        NoOpTimer?.Stop();
        // The old client is disposed and a fresh one built with the same address and port. It
        // stays unconnected until the next loop check calls ConnectAsync on it.
        IsActive = Connected = false;
        Client.MessageEvent -= ClientOnReceivedData;
        Client.ConnectionEvent -= ClientOnConnected;
        Client.ErrorEvent -= ClientOnConnectionError;
        Client.Dispose();
        CreateClient();
        // The last argument is 0 on error or disconnect and 1 on connect, so subscribers can tell
        // the two apart.
        ConnectionEvent(this, new GenericEventArgs(0, 0, string.Empty, 0, 0));
    }

    private void ClientOnReceivedData(object sender, TcpMessageClientEventArgs args)
    {
        // If nothing in the packet skip
        if (args.MessageEventType != MessageEventType.Receive) return;

        var data = args.Message;

        _logger.Debug("TCPConnection Data Received: {Data}", data);
        // Parsing runs on the thread pool so the client's receive callback returns without waiting
        // for callbacks or CoreEvent handlers.
        Task.Run(async () => await JsonParse(data));
    }
    
    private void ClientOnConnected(object sender, TcpConnectionClientEventArgs args)
    {
        try
        {
            if (args.ConnectionEventType == ConnectionEventType.Disconnected)
            {
                // On Disconnect
                _logger.Information("TALDEZA Disconnected");
                NoOpTimer?.Stop();
                IsActive = Connected = false;
                ConnectionEvent(this, new GenericEventArgs(0, 0, string.Empty, 0, 0));
            }
            else
            {
                // On Connect
                _logger.Information("TALDEZA Connected");
                CleanupCommandQueue();

                // The timer is created once and reused across reconnects, so its Elapsed handler
                // is attached only once.
                if (NoOpTimer == null)
                {
                    NoOpTimer = new System.Timers.Timer(TimeSpan.FromSeconds(30).TotalMilliseconds) {AutoReset = true};
                    NoOpTimer.Elapsed += NoOpEventUserCallBack;
                }

                NoOpTimer.Start();

                IsActive = Connected = true;
                ConnectionEvent(this, new GenericEventArgs(0, 0, string.Empty, 0, 1));
            }
        }
        catch (Exception e)
        {
            _logger.Error(e, "Unable to handle onConnect Event");
        }
    }

    public void RegenerateChangeGroup()
    {
        foreach (var changeGroup in ChangeGroupManager.ChangeGroups.Values.Where(cg => cg.GetActiveControlsCount() > 0))
        {
            _logger.Debug("Regenerating Change Group {ChangeGroup}", changeGroup.Id);
            changeGroup.RegenerateChangeGroup();
        }
    }

    private async Task JsonParse(string json)
    {
        // Split Messages multiple messages
        var multiple = json.Replace(@"}{", @"}|{").Split('|');
        foreach (var data in multiple)
        {
            try
            {
                // Parse Json
                var jt = JToken.Parse(data);
                // Check if it is a response to a command
                if (jt.Value<string>("id") is { } id)
                {
                    // Look for command in the queue
                    if (Commands.ContainsKey(id))
                    {
                        // Get Command
                        Commands.TryRemove(id, out var cmd);
                        // The callback gets the raw text of this segment only, not the whole
                        // received packet.
                        cmd.Command.Invoke(data);
                    }

                    // See if it has a result
                    var result = jt["result"];
                    // A reply without "result" is logged as an error, with its numeric code cast
                    // to ErrorCodes.
                    if (result != null) continue;

                    // If no result, write as error
                    var errorCodes = jt?["error"]?.Value<int>("code");
                    var msg = jt?["error"]?.Value<string>("message");
                    _logger.Error("TCPConnection Invalid Request {ErrorCodes}, Message {Msg}", (ErrorCodes) errorCodes, msg);
                    continue;
                }

                var method = jt.Value<string>("method");
                if (method == null) continue;
                // Only these two methods reach CoreEvent subscribers, which get the raw segment
                // text.
                switch (jt["method"].ToString())
                {
                    case "EngineStatus":
                    case "ChangeGroup.Poll":
                        CoreEvent(this, new CommEventArgs(data));
                        break;
                    default:
                        _logger.Error("TCPConnection Received Data with No Handler {Data}", data);
                        break;
                }
            }
            catch (JsonWriterException)
            {
                // ignored
            }
            catch (JsonReaderException)
            {
                // ignored
            }
            catch (Exception e)
            {
                _logger.Debug(e, "TCPConnection Error with JsonParse Data {Data}", data);
            }
        }
    }

    private void NoOpEventUserCallBack(object sender, System.Timers.ElapsedEventArgs e)
    {
        NoOp();
    }

    private void NoOp()
    {
        // Keepalives are skipped while the client isn't running, but the timer keeps firing.
        if (Client == null || !Client.IsRunning) return;
        var id = JrpcHelpers.NewId();
        // Each NoOp is registered with a callback, so NoOpCount counts answered keepalives since
        // the last connect, and unanswered ones expire through the stale-command sweep.
        SendData(id, NoOpIncCount, JrpcHelpers.GetRequestString(id, "NoOp", new QSysCoreNoOp()));
    }

    private void NoOpIncCount(string data)
    {
        NoOpCount++;
    }

    private ITargetBlock<DateTimeOffset> CreateNeverEndingTask(Action<DateTimeOffset> action, CancellationToken cancellationToken)
    {
        if (action == null)
            throw new ArgumentNullException(nameof(action));

        // Configure the target block that will execute the specified action per trigger message, 
        // looping indefinitely until a cancellation request is made. 
        ActionBlock<DateTimeOffset> block = null;
        // The async lambda given as the action returns at its first await, so the delay is timed
        // from when a check starts, not when it ends.
        block = new ActionBlock<DateTimeOffset>(async now =>
            {
                // Just run the action inline
                action(now);

                // Cancelling the token ends the delay with an exception, which stops the
                // self-reposting, and the block's own CancellationToken option discards any
                // message still posted.
                await Task.Delay(ReconnectDelay, cancellationToken)
                    .ConfigureAwait(false);

                block.Post(DateTimeOffset.Now);
            },
            new ExecutionDataflowBlockOptions {CancellationToken = cancellationToken});

        return block;
    }
}
