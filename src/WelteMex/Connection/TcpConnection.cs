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
using PHS.Networking.Events;
using PHS.Networking.Services;
using WelteMex.ChangeGroup;
using WelteMex.Error_Codes;
using Serilog;
using Tcp.NET.Client;
using Tcp.NET.Client.Events.Args;
using Tcp.NET.Client.Models;
using JToken = Newtonsoft.Json.Linq.JToken;
using WelteMex.Helpers;
using WelteMex.JRPC;
using Timer = System.Timers.Timer;

// ReSharper disable InconsistentNaming
// ReSharper disable SuggestBaseTypeForParameterInConstructor

namespace WelteMex.Connection;

[Obsolete("Mark Obsolete to help transition", true)]
internal class TcpConnection
{
    private static readonly ILogger _logger = Log.ForContext(typeof(TcpConnection));
    public static string Username { get; set; }
    public static string Pass { get; set; }
    public static bool Disposing { get; set; } = false;

    // From the Control Config
    public static string IpAddress { get; set; }
    public static int Port { get; set; }
    public static event EventHandler<CommEventArgs> CoreEvent = (sender, e) => { };

    public static event EventHandler<GenericEventArgs> ConnectionEvent = (sender, e) => { };

    private static int NoOpCount { get; set; }

    private static ITcpNETClient Client { get; set; }

    // Client
    private static ConcurrentDictionary<string, TcpCommand> Commands { get; set; }

    private static DateTime CommandCheckTimeStamp { get; set; }
    public static TimeSpan ReconnectDelay = TimeSpan.FromSeconds(65);
    private static System.Timers.Timer NoOpTimer { get; set; }
    private static string JsonBuffer { get; set; }

    public static void Configure()
    {
        Commands = new ConcurrentDictionary<string, TcpCommand>();
        CreateClient();
    }

    private static void CreateClient()
    {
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

    public static void Connect()
    {
        var cancelTokenSource = new CancellationTokenSource();
        ITargetBlock<DateTimeOffset> neverEndingTask = CreateNeverEndingTask(
            async now =>
            {
                await CheckReconnect();
            }, cancelTokenSource.Token);
        neverEndingTask.Post(DateTimeOffset.Now);
    }

    private static async Task CheckReconnect()
    {
        try
        {
            _logger.Debug("[{IpAddress}:{Port}] Checking TALDEZA Status", IpAddress, Port);
            if (Client is {Connection.TcpClient.Connected: true, IsRunning : true}) return;
        }
        catch (Exception e)
        {
            _logger.Debug(e, "Check Connection Error");
        }

        await BeginReconnectCheck();
    }

    private static async Task BeginReconnectCheck()
    {
        try
        {
            _logger.Debug("[{IpAddress}:{Port}] Attempting to Reconnect...", IpAddress, Port);
            await Client.ConnectAsync();
        }
        catch (Exception e)
        {
            _logger.Error(e, "[{IpAddress}:{Port}] Error with Reconnect", IpAddress, Port);
        }
    }

    public static void Disconnect()
    {
        Client.DisconnectAsync();
    }
    public static async Task DisconnectAsync()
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

    private static void CleanupCommandQueue()
    {
        NoOpCount = 0;
        Commands.Clear();
    }

    public static void SendData(string id, Action<string> response, string data)
    {
        try
        {
            // If a response has been provided, save the value to the response
            if (response != null)
            {
                // Check every minute if there are stale commands in_function the queue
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

                if (!Commands.ContainsKey(id))
                    Commands.TryAdd(id, new TcpCommand {Id = id, Command = response, Timestamp = DateTime.Now});
            }

            _logger.Debug("Sending Data {Data} with Commands length of {CommandsLength}", data, Commands.Count);

            SendData(Encoding.ASCII.GetBytes(data)); // Send the data
        }
        catch (Exception e)
        {
            _logger.Error(e, "Error Sending Data");
        }
    }

    public static void Dispose()
    {
        Client.Dispose();
    }

    public static int GetNoOpCount()
    {
        return NoOpCount;
    }

    private static void SendData(byte[] data)
    {
        try
        {
            Task.Run(async () => await Client.SendAsync(data));
        }
        catch (Exception e)
        {
            _logger.Error(e, "Error Sending Data {Data}", data);
        }
    }

    private static void ClientOnConnectionError(object sender, TcpErrorClientEventArgs args)
    {
        _logger.Error(args.Exception, "Error Connecting to Client, recreating client");
        NoOpTimer?.Stop();
        CreateClient();
        ConnectionEvent(null, new GenericEventArgs(0, 0, string.Empty, 0, 0));
    }

    private static void ClientOnReceivedData(object sender, TcpMessageClientEventArgs args)
    {
        // If nothing in_function the packet skip
        if (args.MessageEventType != MessageEventType.Receive) return;

        var data = args.Message;

        _logger.Debug("TCPConnection Data Received: {Data}", data);
        Task.Run(async () => await JsonParse(data));
    }
    
    private static void ClientOnConnected(object sender, TcpConnectionClientEventArgs args)
    {
        try
        {
            if (args.ConnectionEventType == ConnectionEventType.Disconnected)
            {
                // On Disconnect
                _logger.Information("TALDEZA Disconnected");
                NoOpTimer?.Stop();
                ConnectionEvent(null, new GenericEventArgs(0, 0, string.Empty, 0, 0));
            }
            else
            {
                // On Connect
                _logger.Information("TALDEZA Connected");
                CleanupCommandQueue();

                if (NoOpTimer == null)
                {
                    NoOpTimer = new System.Timers.Timer(TimeSpan.FromSeconds(30).TotalMilliseconds) {AutoReset = true};
                    NoOpTimer.Elapsed += NoOpEventUserCallBack;
                }

                NoOpTimer.Start();

                ConnectionEvent(null, new GenericEventArgs(0, 0, string.Empty, 0, 1));
            }
        }
        catch (Exception e)
        {
            _logger.Error(e, "Unable to handle onConnect Event");
        }
    }

    public static void RegenerateChangeGroup()
    {
        foreach (var changeGroup in ChangeGroupManager.ChangeGroups.Values.Where(cg => cg.GetActiveControlsCount() > 0))
        {
            _logger.Debug("Regenerating Change Group {ChangeGroup}", changeGroup.Id);
            changeGroup.RegenerateChangeGroup();
        }
    }

    private static async Task JsonParse(string json)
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
                    // Look for command in_function the queue
                    if (Commands.ContainsKey(id))
                    {
                        // Get Command
                        Commands.TryRemove(id, out var cmd);
                        cmd.Command.Invoke(data);
                        cmd = null;
                    }

                    // See if it has a result
                    var result = jt["result"];
                    if (result != null) continue;

                    // If no result, write as error
                    var errorCodes = jt?["error"]?.Value<int>("code");
                    var msg = jt?["error"]?.Value<string>("message");
                    _logger.Error("TCPConnection Invalid Request {ErrorCodes}, Message {Msg}", (ErrorCodes) errorCodes, msg);
                    continue;
                }

                var method = jt.Value<string>("method");
                if (method == null) continue;
                switch (jt["method"].ToString())
                {
                    case "EngineStatus":
                    case "ChangeGroup.Poll":
                        CoreEvent(null, new CommEventArgs(data));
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

    private static void NoOpEventUserCallBack(object sender, System.Timers.ElapsedEventArgs e)
    {
        NoOp();
    }

    private static void NoOp()
    {
        if (Client == null || !Client.IsRunning) return;
        var id = JrpcHelpers.NewId();
        SendData(id, NooPIncCount, JrpcHelpers.GetRequestString(id, "NoOp", new QSysCoreNoOp()));
    }

    private static void NooPIncCount(string data)
    {
        NoOpCount++;
    }

    private static ITargetBlock<DateTimeOffset> CreateNeverEndingTask(Action<DateTimeOffset> action, CancellationToken cancellationToken)
    {
        if (action == null)
            throw new ArgumentNullException(nameof(action));

        // Configure the target block that will execute the specified action per trigger message, 
        // looping indefinitely until a cancellation request is made. 
        ActionBlock<DateTimeOffset> block = null;
        block = new ActionBlock<DateTimeOffset>(async now =>
            {
                // Just run the action inline
                action(now);

                await Task.Delay(ReconnectDelay, cancellationToken)
                    .ConfigureAwait(false);

                block.Post(DateTimeOffset.Now);
            },
            new ExecutionDataflowBlockOptions {CancellationToken = cancellationToken});

        return block;
    }
}
