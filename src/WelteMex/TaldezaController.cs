/*
 * Manages TCP connections to one or more cores and turns their status messages into a loaded set
 * of named components. Outgoing requests are raised on SendDataToActiveCore, which publishes them
 * on the aggregator each connection is given, and each request carries the callback that gets the
 * reply string. The first EngineStatus after all connections were lost records the design code and
 * raises DesignCodeReceived. That either loads components, from a cached
 * Components-{DesignCode}.json file or by requesting Component.GetComponents with a resend timer,
 * or only asks for change groups to be regenerated. Loaded components are sorted by type into
 * registries keyed by a normalized name, after which ComponentsGenerated is raised.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using WelteMex.ChangeGroup;
using WelteMex.Component;
using WelteMex.Connection;
using WelteMex.Helpers;
using WelteMex.Interfaces;
using WelteMex.JRPC;
using Serilog;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace WelteMex
{
    public sealed class TaldezaController : IDisposable
    {
        private readonly ILogger _log;

        /// <summary>
        /// Every event starts with an empty handler, so raising it never meets a null delegate even
        /// before anyone subscribes. The constructor adds the handler that turns this event into an
        /// aggregator publish.
        /// </summary>
        internal event EventHandler<Models.SendDataMessage> SendDataToActiveCore = (object c,Models.SendDataMessage d) => { };
        /// <summary>
        /// Raised with true when change groups should be rebuilt for a design already known: a
        /// repeat EngineStatus, or a design code received while GenerateControls is false.
        /// </summary>
        internal event EventHandler<bool> RegenerateChangeGroups = (object c, bool d) => {};

        /// <summary>
        /// Gets every core payload whose text contains "ChangeGroup", passed on without parsing.
        /// </summary>
        internal event EventHandler<CommEventArgs> CoreEvent = (object c, CommEventArgs d) => { };
        private event EventHandler<EventArgs> DesignCodeReceived = (object sender, EventArgs e) => { };
        public event EventHandler<EventArgs> ComponentsGenerated = (object sender, EventArgs e) => { };
        public event EventHandler<EventArgs> ConnectionLost = (object sender, EventArgs e) => { };
        public event EventHandler<EventArgs> ConnectionRestored = (object sender, EventArgs e) => { };

        /// <summary>
        /// One connection per address in the constructor string, in the same order; only the
        /// constructor adds to it.
        /// </summary>
        private List<ICommunication> ActiveConnections { get; set; }
	    
	    
	    /// <summary>
	    /// Recomputed on each connection event as whether at least one connection reports itself
	    /// connected.
	    /// </summary>
	    public bool Connected { get; set; }
        private string DesignName { get; set; }
        /// <summary>
        /// Set from EngineStatus or a StatusGet reply; it names the components cache file.
        /// </summary>
        private string DesignCode { get; set; }
        private string IpAddress { get; }
        /// <summary>
        /// Decides what a received design code triggers: true loads components, false only
        /// regenerates change groups. Set by the two connect methods and cleared once components
        /// are generated.
        /// </summary>
        private bool GenerateControls { get; set; }
        
        /// <summary>
        /// Resend timer for Component.GetComponents, created in GetAllNamedComponents and disposed
        /// when the cache file is read or a components reply arrives.
        /// </summary>
        private System.Threading.Timer RetryGenerate { get; set; }
        private static Semaphore _connectionPool;
        
        /// <summary>
        /// Created on the first send and then reused, so every resend carries the same id and the
        /// same callback.
        /// </summary>
        private string GenerateId { get; set; }
        /// <summary>
        /// Set by the first components reply and never cleared in this class, so later replies are
        /// ignored and a later loss of all connections clears GenerateControls.
        /// </summary>
        private bool ComponentsResponseCalled { get; set; }
        internal Interfaces.IEventAggregator Aggregator { get; set; }

        /// <summary>
        /// True once EngineStatus has been handled for the current session; cleared when the last
        /// connection drops.
        /// </summary>
        private bool PrintedConnectionStatusMessage { get; set; }

        /// <summary>
        /// Folder of the cache file; the path is this value + "/Components-" + DesignCode +
        /// ".json", so folder cache and design code X give cache/Components-X.json.
        /// </summary>
        public string ComponentsFileLocation { get; set; }

        public TaldezaController(string ipaddress)
        {
            _connectionPool = new Semaphore(1, 1);
	        _log = Log.ForContext<TaldezaController>();
            ActiveConnections = new List<ICommunication>();

            Aggregator = new Models.EventAggregator();
            // Raising SendDataToActiveCore is how every request here reaches the connections,
            // through this single publish.
            SendDataToActiveCore += (sender, message) => Aggregator.Publish(new Models.InterCoreCommunication(message));

            // "a|b" gives two connections, a then b; a string without '|' gives one.
            var ips = ipaddress.Split('|');
            foreach (var ip in ips)
            {
                var connection = new TcpConnections(ip, this, Aggregator);
                connection.ConnectionEvent += Connection_ConnectionEvent;
                connection.CoreEvent += Connection_CoreEvent;
                connection.Configure();
                ActiveConnections.Add(connection);
            }
            // Core is assigned on the ChangeGroupManager type, so it refers to the most recently
            // constructed controller.
            ChangeGroupManager.Core = this;
            DesignCodeReceived += OnDesignCodeReceived;
        }

        public int GetConnectedCores()
        {
            return ActiveConnections.FindAll(x => x.Connected).Count;
        }
        
        /// <summary>
        /// An async void method has no task to carry an exception, so the catch below is the only
        /// place one raised here can be handled.
        /// </summary>
        private async void OnDesignCodeReceived(object sender, EventArgs e)
        {
            try
            {
                if (GenerateControls)
                {
                    await GetAllNamedComponents();
                }
                else
                {
                    RegenerateChangeGroups?.Invoke(this, true);
                }
            }
            catch (Exception exception)
            {
                _log.Error(exception, "Exception in OnDesignCodeReceived");
            }
        }

        /// <summary>
        /// This will connect to the core, and generate the controls for Named Components.
        /// To connect without laoding, use ConnectOnly();
        /// </summary>
        /// <returns></returns>
        public async Task ConnectAndGenerateControls()
        {
            _log.Information("TALDEZA ConnectAndGenerateControls");
            GenerateControls = true;
            // Each Connect is awaited before the next connection starts.
            foreach (var connection in ActiveConnections)
            {
                connection.Username = "Crestron";
                connection.Password = "PASSWORD_PLACEHOLDER";
                await connection.Connect();
            }
        }
        
        /// <summary>
        /// This will retrieve the DesignName and DesignCode.
        /// These are is used to locate the
        /// Components-{DesignCode}.json cache file.
        /// </summary>
        public void GetCoreStatus()
        {
            var id = JrpcHelpers.NewId();
            // The reply goes to CoreStatusResponse, which records the design name and code.
            SendDataToActiveCore?.Invoke(this, new Models.SendDataMessage(id, CoreStatusResponse, JrpcHelpers.GetRequestString(id,"StatusGet", new { })));
        }

        /// <summary>
        /// Connect to the core but do not generate, use
        /// ConnectAndGenerateControls() to both Connect and Generate.
        /// </summary>
        public void ConnectOnly()
        {
            GenerateControls = false;
            foreach (var connection in ActiveConnections)
            {
                // Connect is not awaited, so every connection starts at once and this method
                // returns before any finishes.
                connection.Connect();
            }
        }

        /// <summary>
        /// Disconnect this controller
        /// Will not automatically reconnect.
        /// </summary>
        public void Disconnect()
        {
            try
            {
                // An exception from one connection ends the loop, leaving the later connections
                // untouched.
                foreach (var connection in ActiveConnections)
                {
                    connection.Disposing = true;
                    connection.Disconnect();
                }
            }
            catch (Exception e)
            {
                _log.Error(e, "Disconnect failed with Exception: {Message}", e.Message);
            }
        }

        /// <summary>
        /// Disposing this instance will forcefully close all connections,
        /// and dispose of each TcpNetClient Client. This class will no longer
        /// be usable after Disposing.
        /// </summary>
        public void Dispose()
        {
	        try
	        {
		        RetryGenerate?.Dispose();
		        // As in Disconnect, an exception from one connection stops the remaining ones from
		        // being disposed.
		        foreach (var connection in ActiveConnections)
		        {
			        connection.Dispose();
		        }
	        }
	        catch (Exception e)
	        {
		        _log.Error(e, "Dispose Exception: {Message}", e.Message);
	        }
        }

        public int GetChangeGroupsCount()
        {
            // Reads a count kept on the ChangeGroupManager type, shared rather than per
            // controller.
            return ChangeGroupManager.ChangeGroups.Count;
        }

        public async Task ProxyToCore(object sender, Models.SendDataMessage message)
	    {
            // The message is published even when no core is connected; in that case the callback
            // also receives an empty string, so it still runs once.
            SendDataToActiveCore?.Invoke(sender, message);
            var anyConnected = ActiveConnections.FindAll(x => x.Connected).Count > 0;
            if (!anyConnected)
            {
                _log.Warning("No Cores are connected for command {Command}, triggering empty response", message.Data);
                message.Response?.Invoke(string.Empty);
            }
        }

        #region Core Events

        private void Connection_ConnectionEvent(object sender, GenericEventArgs e)
        {
            // Connected stays true while any core is connected; the connection that raised the
            // event has set its own state first. A nonzero DValue means that connection connected.
            Connected = GetConnectedCores() > 0;
            if (Convert.ToBoolean(e.DValue))
            {
                // Raised for each connection that comes up, even when another core was already
                // connected.
                ConnectionRestored.Invoke(this, EventArgs.Empty);   
            }
            else if (!Connected)
            {
                // Resetting the flags makes the next EngineStatus count as a fresh connection: it
                // is logged again and DesignCodeReceived is raised, which loads the components if
                // they are not in yet.
                if (ComponentsResponseCalled) GenerateControls = false;
                // Raised only when the last connection drops, with null event args.
                ConnectionLost?.Invoke(this,null);
                PrintedConnectionStatusMessage = false;

            }
        }
        
        private void CoreStatusResponse(string data)
        {
            // A null result leaves the previous DesignName and DesignCode in place.
            var response = JsonConvert.DeserializeObject<Core.CoreStatus>(data);
            if (response == null)
            {
                //empty
            }
            else
            {
                DesignName = response.Result.DesignName;
                DesignCode = response.Result.DesignCode;   
            }
        }

        private void Connection_CoreEvent(object sender, CommEventArgs e)
        {
            try
            {
                // A plain substring test before any parsing: a payload containing "ChangeGroup"
                // anywhere goes only to CoreEvent.
                if (e.Data.Contains("ChangeGroup"))
                {
                    CoreEvent?.Invoke(sender, e);
                    return;
                }
                // Text that is not JSON throws here and is logged by the catch below.
                var response = JToken.Parse(e.Data);
                var method = response.Value<string>("method");
                if (method is null)
                {
                    _log.Debug("Core Event Method Not Found, Returning");
                    return;
                }
                switch (response["method"]?.ToString())
                {
                    case "EngineStatus":
                        // A missing DesignCode or DesignName falls back to string.Empty rather
                        // than null.
                        DesignCode = (response["params"]?["DesignCode"] ?? string.Empty).Value<string>();
                        DesignName = (response["params"]?["DesignName"] ?? string.Empty).Value<string>();
                        // A repeat EngineStatus in the same session only asks for change groups to
                        // be rebuilt.
                        if (PrintedConnectionStatusMessage)
                        {
                            RegenerateChangeGroups?.Invoke(this, true);
                            return;
                        }

                        PrintedConnectionStatusMessage = true;
                        var connection = sender as ICommunication;
                        _log.Information("TALDEZA Connected to {IpAddress}, Design Name {DesignName}", connection?.IpAddress, DesignName);
                        // Raised once per session; OnDesignCodeReceived then loads components or
                        // regenerates change groups, depending on GenerateControls.
                        DesignCodeReceived?.Invoke(null,null);
                        break;
                    
                    default:
                        _log.Information("Unhandled Message from connection to core {Data}", e.Data);
                        break;
                }
            }
            catch (Exception exception)
            {
                _log.Error(exception, "Unable to handle CoreEvent from TcpConnections");
            }
        }
        
        #endregion

        private async Task GetAllNamedComponents()
        {
            try
            {
                // The timer first fires after 10 * 60 * 1000 = 600000 ms (ten minutes), then every
                // 900 ms, resending the request until a response disposes it. A timer left from an
                // earlier try is disposed first.
                RetryGenerate?.Dispose();
                RetryGenerate = new Timer(SendGenerateCommand, null, 10 * 60 * 1000, 900);
                // With a cache file, the components come from disk and the timer is disposed
                // before it can fire; without one, the request is sent now and the timer resends
                // it if no reply arrives.
                if (File.Exists(ComponentsFileLocation + "/Components-" + DesignCode + ".json"))
                {
                    var comps = await File.ReadAllTextAsync(ComponentsFileLocation + "/Components-" + DesignCode + ".json");
                    await RetryGenerate.DisposeAsync();
                    // Cached text goes through the same handler as a live reply.
                    GetAllNamedComponentsResponse(comps);
                }
                else
                {
                    _log.Information("File does not exist Requesting SendGenerateCommand ");
                    SendGenerateCommand(null);
                }
            }
            catch (Exception e)
            {
                _log.Error(e, "Exception GetAllNamedComponents");
            }
        }
        
        private void SendGenerateCommand(object obj)
        {
            if (string.IsNullOrEmpty(GenerateId))
            {
                GenerateId = JrpcHelpers.NewId();
            }
            _log.Information("Requesting TALDEZA Components");
            // With empty params this sends
            // {"jsonrpc":"2.0","method":"Component.GetComponents","id":GenerateId,"params":{}},
            // and the reply comes back to GetAllNamedComponentsResponse.
            SendDataToActiveCore?.Invoke(this, new Models.SendDataMessage(GenerateId, GetAllNamedComponentsResponse, JrpcHelpers.GetRequestString(GenerateId, "Component.GetComponents", new {} )));
        }

        private void GetAllNamedComponentsResponse(string data)
        {
            try
            {
                _log.Information("Received named components, attempting write");
                // Guards against a second reply, such as one answering a resend that went out
                // before the first reply was handled.
                if (ComponentsResponseCalled)
                {
                    _log.Information("Already working on data... Ignoring");
                    RetryGenerate.Dispose();
                    return;
                }

                // Set before any work, so a reply arriving during processing is ignored; if an
                // exception follows, the flag stays set and no later reply is processed.
                ComponentsResponseCalled = true;
                // A reply read from the cache file finds the file present, so it is not written
                // back.
                if (!File.Exists(ComponentsFileLocation + "/Components-" + DesignCode + ".json"))
                {
                    File.WriteAllTextAsync(ComponentsFileLocation + "/Components-" + DesignCode + ".json", data);
                }

                RetryGenerate.Dispose();
                // Cleared so a later design code only regenerates change groups.
                GenerateControls = false;
                // A null deserialization result makes GenerateComponents return without
                // registering anything; ComponentsGenerated is raised either way.
                GenerateComponents(JsonConvert.DeserializeObject<Component.ComponentsJson>(data));
                ComponentsGenerated?.Invoke(this, new EventArgs());
            }
            catch (Exception e)
            {
                _log.Error(e, "Error with GetAllNamedComponentsResponse");
            }
	        
        }

        private void GenerateComponents(Component.ComponentsJson components)
        {
            try
            {
                if (components == null)
                    return;
                // Every registry below is set on its type, so names and Core are shared by all
                // controllers in the process. NamedControls.Core is set even when no component
                // matches a case.
                NamedControls.Core = this;
                // The try wraps the whole loop, so an exception from one component, such as a
                // missing property that makes Find return null, stops registration of every later
                // component.
                foreach (var comp in components.result)
                {
                    var regex = new Regex("[ ]{2,}", RegexOptions.None);
                    // Runs of two or more spaces collapse to one; the lowercased result is the key
                    // and the unchanged name the value, so "Main  Mic" is stored under "main mic"
                    // with value "Main  Mic".
                    var sName = regex.Replace(comp.Name, " ");
                    _log.Debug("GenerateComponents looking up component {Name} with Type {Type}", comp.Name, comp.Type);
                    // Types matching no case are skipped. Each case checks its registry first, so
                    // when two components share a normalized name the first one registered wins.
                    switch (comp.Type.ToLower())
                    {
                        //IO Boxes
                        case "io_22_input":
                        case "io_input_card":
                        case "io_card_flex_in":
                        case "io_card_mic_line_in_standard_for_core":
                        case "io_card_mic_line_in_standard_for_io_box":
                            if (PhantomPowerControls.ComponentNames.ContainsKey(sName.ToLower()))
                                break;
                            PhantomPowerControls.Core = this;
                            PhantomPowerControls.ComponentNames.Add(sName.ToLower(), comp.Name);
                            // Of the five types above, only io_card_flex_in contains "flex", so it
                            // alone is stored as true.
                            PhantomPowerControls.ComponentIsFlex.Add(sName.ToLower(), comp.Type.ToLower().Contains("flex"));
                            break;
                            
                        case "router_with_output":
                            if (RouterControls.ComponentNames.ContainsKey(sName.ToLower()))
                                break;
                            RouterControls.Core = this;
                            RouterControls.ComponentNames.Add(sName.ToLower(), comp.Name);
                            break;
                        
                        case "room_combiner":
                            if (RoomCombinerControls.ComponentNames.ContainsKey(sName.ToLower()))
                                break;
                            // The n_walls property gives the wall count kept for this combiner.
                            var maxWalls = Convert.ToInt32(comp.Properties.Find(x => x.Name == "n_walls").Value);
                            RoomCombinerControls.Core = this;
                            RoomCombinerControls.ComponentNames.Add(sName.ToLower(), comp.Name);
                            RoomCombinerControls.MaxWalls.Add(sName.ToLower(), maxWalls);
                            break;
                        
                        case "custom_controls":
                        // This one check on ToggleControls guards all five registrations below.
                        if (ToggleControls.ComponentNames.ContainsKey(sName.ToLower()))
                            break;
                        ToggleControls.Core = this;
                        ToggleControls.ComponentNames.Add(sName.ToLower(), comp.Name);
                        
                        CustomGainControls.Core = this;
                        CustomGainControls.ComponentNames.Add(sName.ToLower(), comp.Name);
                        
                        CustomMuteControls.Core = this;
                        CustomMuteControls.ComponentNames.Add(sName.ToLower(), comp.Name);
                        
                        CustomToggleControls.Core = this;
                        CustomToggleControls.ComponentNames.Add(sName.ToLower(), comp.Name);

                        CustomTriggerControls.Core = this;
                        CustomTriggerControls.ComponentNames.Add(sName.ToLower(), comp.Name);
                        break;
                        
                        case "gain":
                            if (GainControls.ComponentNames.ContainsKey(sName.ToLower()))
                                break;
                            GainControls.Core = this;
                            // max_gain and min_gain become the level range stored beside the name.
                            var maxGain = Convert.ToDouble(comp.Properties.Find(x => x.Name == "max_gain").Value);
                            var minGain = Convert.ToDouble(comp.Properties.Find(x => x.Name == "min_gain").Value);
                            var minMaxGain = new GainLimits
                            {
                                MaxLevel = maxGain,
                                MinLevel = minGain
                            };
                            GainControls.ComponentNames.Add(sName.ToLower(), comp.Name);
                            GainControls.MinMaxGains.Add(sName.ToLower(), minMaxGain);
                            break;

                        case "mixer":
                            if (MixerControls.ComponentNames.ContainsKey(sName.ToLower()))
                                break;
                            MixerControls.Core = this;
                            // Inputs total n_inputs plus n_stereo_inputs, and outputs total
                            // n_outputs plus n_stereo_outputs; for example, 8 and 2 give MaxInputs
                            // 10.
                            var maxInputStereo = Convert.ToInt32(comp.Properties.Find(x => x.Name == "n_inputs").Value);
                            var maxStereoInputs = Convert.ToInt32(comp.Properties.Find(x => x.Name == "n_stereo_inputs").Value);
                            var maxOutput = Convert.ToInt32(comp.Properties.Find(x => x.Name == "n_outputs").Value);
                            var maxStereoOutput = Convert.ToInt32(comp.Properties.Find(x => x.Name == "n_stereo_outputs").Value);
                            MixerControls.MaxInputs.Add(sName.ToLower(), maxInputStereo + maxStereoInputs);
                            MixerControls.MaxOutputs.Add(sName.ToLower(), maxOutput + maxStereoOutput);
                            MixerControls.ComponentNames.Add(sName.ToLower(), comp.Name);
                            break;
                        
                        // Both type strings register into BluetoothControls.
                        case "%plugin%_ba566d92-63ad-4310-9b4b-abe86337aa28_%fp%_869379a9e90a493fce4d393bc7276f99":
                        case "%ext%_c5aa3b2c-88ad-4fea-8c75-e90271ada172":
                            if (BluetoothControls.ComponentNames.ContainsKey(sName.ToLower()))
                                break;
                            BluetoothControls.Core = this;
                            BluetoothControls.ComponentNames.Add(sName.ToLower(), comp.Name);
                            break;
                        
                        case "snapshot_controller":
                            if (SnapshotControls.ComponentNames.ContainsKey(sName.ToLower()))
                                break;
                            SnapshotControls.Core = this;
                            SnapshotControls.ComponentNames.Add(sName.ToLower(),comp.Name);
                            break;
                        
                        case "lcqln_relay_out":
                            if (RelayControls.ComponentNames.ContainsKey(sName.ToLower()))
                                break;
                            RelayControls.Core = this;
                            RelayControls.ComponentNames.Add(sName.ToLower(),comp.Name);
                            break;
                        
                        case "audio_file_player":
                            if (MediaPlayerControls.ComponentNames.ContainsKey(sName.ToLower()))
                                break;
                            MediaPlayerControls.Core = this;
                            MediaPlayerControls.ComponentNames.Add(sName.ToLower(),comp.Name);
                            break;
                        
                    }
                }
	            
                _log.Debug("Finished Creating components");
            }
            catch (Exception e)
            {
                _log.Error(e, "Unable to generate controllable components");
            }
        }
    }
}
