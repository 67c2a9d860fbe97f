// A plain stand-in for the audio processor (the core) that the library drives. It is no model of
// the device: it speaks enough of the JSON-RPC control protocol (TCP port 1710, each message
// ended by a NUL byte) for the library's code to run for real against the design in design.json.
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace StandIn;

public class DesignControl
{
    public string Name { get; set; }
    public double Value { get; set; }
    public string String { get; set; }
    public double Position { get; set; }
    public List<string> Strings { get; set; }
    public double? ValueMin { get; set; }
    public double? ValueMax { get; set; }
}

public class DesignComponent
{
    public string Name { get; set; }
    public string Type { get; set; }
    public JArray Properties { get; set; }
    public List<DesignControl> Controls { get; set; }
}

public class Design
{
    public string DesignName { get; set; }
    public string DesignCode { get; set; }
    public List<DesignControl> Controls { get; set; }
    public List<DesignComponent> Components { get; set; }
}

/// <summary>
/// Listens on one address, port 1710, for several clients at once. Sets from any client change
/// the one design; each client's change groups report those changes by auto poll.
/// </summary>
public sealed class StandInCore : IDisposable
{
    public const int Port = 1710;

    private readonly object _lock = new();
    private readonly IPAddress _address;
    private readonly List<Session> _sessions = new();
    private readonly Dictionary<string, int> _requests = new();
    private TcpListener _listener;

    public StandInCore(string address = "127.0.0.1", string designFile = null)
    {
        _address = IPAddress.Parse(address);
        Design = JsonConvert.DeserializeObject<Design>(
            File.ReadAllText(designFile ?? Path.Combine(AppContext.BaseDirectory, "design.json")));
    }

    public Design Design { get; }

    /// <summary>
    /// How many requests of a method have arrived since this core was made.
    /// </summary>
    public int RequestCount(string method)
    {
        lock (_lock) return _requests.GetValueOrDefault(method);
    }

    public void Start()
    {
        _listener = new TcpListener(_address, Port);
        _listener.Start();
        var listener = _listener;
        _ = Task.Run(() => AcceptAsync(listener));
    }

    /// <summary>
    /// Stops listening and closes every client, as a core that goes away.
    /// </summary>
    public void Stop()
    {
        _listener?.Stop();
        _listener = null;
        Session[] sessions;
        lock (_lock)
        {
            sessions = _sessions.ToArray();
            _sessions.Clear();
        }
        foreach (var session in sessions) session.Close();
    }

    public void Dispose() => Stop();

    public static void Main(string[] args)
    {
        var address = args.Length > 0 ? args[0] : "127.0.0.1";
        using var core = new StandInCore(address, args.Length > 1 ? args[1] : null);
        core.Start();
        Console.WriteLine($"Stand-in core on {address}:{Port}, design {core.Design.DesignName}. Ctrl+C stops it.");
        var stop = new ManualResetEventSlim();
        Console.CancelKeyPress += (sender, e) => { e.Cancel = true; stop.Set(); };
        stop.Wait();
    }

    private async Task AcceptAsync(TcpListener listener)
    {
        while (true)
        {
            TcpClient client;
            try
            {
                client = await listener.AcceptTcpClientAsync();
            }
            catch (Exception)
            {
                return;
            }
            var session = new Session(client);
            lock (_lock) _sessions.Add(session);
            _ = Task.Run(() => ServeAsync(session));
        }
    }

    /// <summary>
    /// A client that stays silent is kept open indefinitely, whereas the real core closes a
    /// connection after 60 seconds without traffic, so idle timeouts never show against this
    /// server.
    /// </summary>
    private async Task ServeAsync(Session session)
    {
        var pending = new StringBuilder();
        var buffer = new byte[8192];
        try
        {
            JObject status;
            lock (_lock) status = Status();
            await session.SendAsync(new JObject { ["jsonrpc"] = "2.0", ["method"] = "EngineStatus", ["params"] = status });
            var stream = session.Client.GetStream();
            int read;
            while ((read = await stream.ReadAsync(buffer)) > 0)
            {
                pending.Append(Encoding.UTF8.GetString(buffer, 0, read));
                var text = pending.ToString();
                int end;
                while ((end = text.IndexOf('\0')) >= 0)
                {
                    var message = text[..end];
                    text = text[(end + 1)..];
                    if (message.Trim().Length > 0) await session.SendAsync(Answer(session, message));
                }
                pending.Clear().Append(text);
            }
        }
        catch (Exception)
        {
            // The client went away.
        }
        lock (_lock) _sessions.Remove(session);
        session.Close();
    }

    private JObject Status() => new()
    {
        ["Platform"] = "Stand-in",
        ["State"] = "Active",
        ["DesignName"] = Design.DesignName,
        ["DesignCode"] = Design.DesignCode,
        ["IsRedundant"] = false,
        ["IsEmulator"] = true,
        ["Status"] = new JObject { ["Code"] = 0, ["String"] = "OK" },
    };

    private JObject Answer(Session session, string message)
    {
        JToken id = null;
        try
        {
            var request = JObject.Parse(message);
            id = request["id"];
            var method = (string)request["method"];
            var parameters = request["params"];
            lock (_lock)
            {
                _requests[method ?? string.Empty] = _requests.GetValueOrDefault(method ?? string.Empty) + 1;
                return new JObject { ["jsonrpc"] = "2.0", ["result"] = Call(session, method, parameters), ["id"] = id };
            }
        }
        catch (CoreException e)
        {
            return Error(id, e.Code, e.Message);
        }
        catch (Exception e)
        {
            // Any other failure, a missing or ill-typed parameter included, gets -32700; JSON-RPC
            // 2.0 keeps that code for unparsable text, and the real core answers invalid params
            // with -32602.
            return Error(id, -32700, e.Message);
        }
    }

    private static JObject Error(JToken id, int code, string message) => new()
    {
        ["jsonrpc"] = "2.0",
        ["error"] = new JObject { ["code"] = code, ["message"] = message },
        ["id"] = id,
    };

    /// <summary>
    /// Runs one method under the lock and returns its result.
    /// </summary>
    private JToken Call(Session session, string method, JToken parameters)
    {
        switch (method)
        {
            case "StatusGet":
                return Status();
            case "NoOp":
                return new JObject();
            case "Component.GetComponents":
                return new JArray(Design.Components.Select(c =>
                    new JObject { ["Name"] = c.Name, ["Type"] = c.Type, ["Properties"] = c.Properties ?? new JArray() }));
            case "Component.Get":
            {
                var component = FindComponent((string)parameters["Name"]);
                return new JObject
                {
                    ["Name"] = component.Name,
                    ["Controls"] = new JArray(parameters["Controls"].Select(c => Describe(FindControl(component.Controls, (string)c["Name"])))),
                };
            }
            case "Component.Set":
            {
                var component = FindComponent((string)parameters["Name"]);
                var sets = parameters["Controls"].Select(c => (Control: FindControl(component.Controls, (string)c["Name"]), Input: c)).ToList();
                // Any Ramp sent with a control is ignored and the value jumps at once, whereas the
                // real core moves it over the ramp time.
                foreach (var set in sets) Apply(component.Name, set.Control, set.Input);
                return true;
            }
            case "Control.Get":
                return new JArray(parameters.Select(n => Describe(FindControl(Design.Controls, (string)n))));
            case "Control.Set":
                Apply(null, FindControl(Design.Controls, (string)parameters["Name"]), parameters);
                return true;
            case "ChangeGroup.AddComponentControl":
            {
                var component = FindComponent((string)parameters["Component"]["Name"]);
                var controls = parameters["Component"]["Controls"].Select(c => FindControl(component.Controls, (string)c["Name"])).ToList();
                var group = session.Group((string)parameters["Id"]);
                foreach (var control in controls) group.Watch(component.Name, control);
                return true;
            }
            case "ChangeGroup.AddControl":
            {
                var controls = parameters["Controls"].Select(n => FindControl(Design.Controls, (string)n)).ToList();
                var group = session.Group((string)parameters["Id"]);
                foreach (var control in controls) group.Watch(null, control);
                return true;
            }
            case "ChangeGroup.AutoPoll":
            {
                var group = session.Group((string)parameters["Id"]);
                group.Rate = (double)parameters["Rate"];
                if (!group.Polling)
                {
                    group.Polling = true;
                    _ = Task.Run(() => AutoPollAsync(session, group));
                }
                return true;
            }
            default:
                // Methods not listed, such as Logon or ChangeGroup.Poll, Remove, Destroy and
                // Clear, fail here with -32601 although the real core serves them.
                throw new CoreException(-32601, $"Method not found: {method}");
        }
    }

    private async Task AutoPollAsync(Session session, ChangeGroup group)
    {
        while (!session.Closed)
        {
            await Task.Delay(TimeSpan.FromSeconds(Math.Max(group.Rate, 0.05)));
            JArray changes;
            lock (_lock) changes = group.TakeChanges();
            if (changes.Count == 0) continue;
            try
            {
                await session.SendAsync(new JObject
                {
                    ["jsonrpc"] = "2.0",
                    ["method"] = "ChangeGroup.Poll",
                    ["params"] = new JObject { ["Id"] = group.Id, ["Changes"] = changes },
                });
            }
            catch (Exception)
            {
                return;
            }
        }
    }

    private DesignComponent FindComponent(string name) =>
        Design.Components.FirstOrDefault(c => c.Name == name) ?? throw new CoreException(7, $"Unknown component name: {name}");

    private static DesignControl FindControl(List<DesignControl> controls, string name) =>
        controls.FirstOrDefault(c => c.Name == name) ?? throw new CoreException(8, $"Unknown control: {name}");

    private static JObject Describe(DesignControl control)
    {
        var described = new JObject
        {
            ["Name"] = control.Name,
            ["Value"] = control.Value,
            ["String"] = control.String,
            ["Position"] = control.Position,
        };
        if (control.Strings != null) described["Strings"] = new JArray(control.Strings);
        return described;
    }

    /// <summary>
    /// A bool sets Value 1 or 0, a number its Value, a string the String; a Position sets the
    /// Value in the control's range. Every change group watching a changed control learns of it.
    /// </summary>
    private void Apply(string component, DesignControl control, JToken input)
    {
        var before = (control.Value, control.String, control.Position);
        var position = input["Position"];
        var value = input["Value"];
        if (position != null)
        {
            double min = control.ValueMin ?? 0, max = control.ValueMax ?? 1;
            control.Position = (double)position;
            control.Value = min + control.Position * (max - min);
            control.String = control.Value.ToString(CultureInfo.InvariantCulture);
        }
        else if (value?.Type == JTokenType.Boolean)
        {
            control.Value = (bool)value ? 1 : 0;
            control.String = (bool)value ? "true" : "false";
        }
        else if (value?.Type is JTokenType.Integer or JTokenType.Float)
        {
            control.Value = (double)value;
            // String is the bare invariant number, so -12.5 gives "-12.5", while the real core
            // formats it with the control's units.
            control.String = control.Value.ToString(CultureInfo.InvariantCulture);
        }
        else if (value?.Type == JTokenType.String)
        {
            control.String = (string)value;
        }
        if (before == (control.Value, control.String, control.Position)) return;
        foreach (var group in _sessions.SelectMany(s => s.Groups.Values)) group.Changed(component, control);
    }

    private sealed class CoreException : Exception
    {
        public CoreException(int code, string message) : base(message)
        {
            Code = code;
        }

        public int Code { get; }
    }

    private sealed class Session
    {
        private readonly SemaphoreSlim _sendLock = new(1, 1);

        public Session(TcpClient client)
        {
            Client = client;
        }

        public TcpClient Client { get; }
        public bool Closed { get; private set; }
        public Dictionary<string, ChangeGroup> Groups { get; } = new();

        /// <summary>
        /// A new Id makes a new group.
        /// </summary>
        public ChangeGroup Group(string id)
        {
            if (!Groups.TryGetValue(id, out var group)) Groups[id] = group = new ChangeGroup(id);
            return group;
        }

        public async Task SendAsync(JObject message)
        {
            var bytes = Encoding.UTF8.GetBytes(message.ToString(Formatting.None) + "\0");
            await _sendLock.WaitAsync();
            try
            {
                await Client.GetStream().WriteAsync(bytes);
            }
            finally
            {
                _sendLock.Release();
            }
        }

        public void Close()
        {
            Closed = true;
            Client.Dispose();
        }
    }

    private sealed class ChangeGroup
    {
        private readonly List<(string Component, DesignControl Control)> _watched = new();
        private readonly List<(string Component, DesignControl Control)> _changed = new();

        public ChangeGroup(string id)
        {
            Id = id;
        }

        public string Id { get; }
        public double Rate { get; set; }
        public bool Polling { get; set; }

        /// <summary>
        /// A control newly watched is reported at the next poll with its current value.
        /// </summary>
        public void Watch(string component, DesignControl control)
        {
            if (!_watched.Contains((component, control))) _watched.Add((component, control));
            Changed(component, control);
        }

        public void Changed(string component, DesignControl control)
        {
            if (_watched.Contains((component, control)) && !_changed.Contains((component, control)))
                _changed.Add((component, control));
        }

        public JArray TakeChanges()
        {
            var changes = new JArray(_changed.Select(c =>
            {
                var change = new JObject();
                if (c.Component != null) change["Component"] = c.Component;
                change["Name"] = c.Control.Name;
                change["Value"] = c.Control.Value;
                change["String"] = c.Control.String;
                return change;
            }));
            _changed.Clear();
            return changes;
        }
    }
}
