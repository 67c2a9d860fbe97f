using System.Threading.Tasks;
using Newtonsoft.Json;
using WelteMex.ChangeGroup;
using WelteMex.Connection;
using WelteMex.Events;
using Serilog;

namespace WelteMex.Component;

/// <summary>
/// Room combiner control functionality for the component class.
/// </summary>
public static class RoomCombinerControls
{
    #region Properties
    
    /// <summary>
    /// Reference to the QSys Core Processor
    /// </summary>
    internal static TaldezaController Core { get; set; }
    static readonly ILogger _logger = Log.ForContext(typeof(RoomCombinerControls));
    /// <summary>
    /// Maps a lowercase alias to the processor component name. Set and get calls fall back to the
    /// given name, but both subscribe methods index this map and need a lowercase key.
    /// </summary>
    public static Dictionary<string, string> ComponentNames { get; private set; } = new ();

    /// <summary>
    /// Maximum Number of External Walls
    /// </summary>
    public static Dictionary<string, int> MaxWalls { get; set; } = new ();
    
    private static ChangeGroupControl ChangeGroup { get; set; }

    /// <summary>
    /// Returns the Changed component control and value from the change group poll
    /// </summary>
    public static event EventHandler<ChangeGroupChange> DataChanged = delegate { };

    #endregion
    #region Methods

    /// <summary>
    /// Takes the change group that all the control classes share and forwards its responses
    /// through DataChanged.
    /// </summary>
    static RoomCombinerControls()
    {
        ChangeGroup = ChangeGroupManager.CreateChangeGroup();
        ChangeGroup.ChangeGroupResponse += ChangeGroupOnChangeGroupResponse;
    }

    public static Task<ControlResponse> SetWallState(string componentName, double wall, bool value)
    {
        var com = new CommunicationObject(Core);
        if (ComponentNames.ContainsKey(componentName.ToLower()))
            componentName = ComponentNames[componentName.ToLower()];
        // The wall number is a double, formatted as is, for example "wall.1.open".
        return Task.Run(async () => await com.SetResponse(componentName, $"wall.{wall}.open", value));
    }
    
    public static Task<ControlResponse> GetWallState(string componentName, double wall)
    {
        var com = new CommunicationObject(Core);
        if (ComponentNames.ContainsKey(componentName.ToLower()))
            componentName = ComponentNames[componentName.ToLower()];
        return Task.Run(async () => await com.GetResponse(componentName, $"wall.{wall}.open"));
    }
    
    public static Task<ControlResponse> SetWallConfig(string componentName, double wall, string value)
    {
        var com = new CommunicationObject(Core);
        if (ComponentNames.ContainsKey(componentName.ToLower()))
            componentName = ComponentNames[componentName.ToLower()];
        return Task.Run(async () => await com.SetResponse(componentName, $"wall.{wall}.config", value));
    }

    public static Task<ControlResponse> GetWallConfig(string componentName, double wall)
    {
        var com = new CommunicationObject(Core);
        if (ComponentNames.ContainsKey(componentName.ToLower()))
            componentName = ComponentNames[componentName.ToLower()];
        return Task.Run(async () => await com.GetResponse(componentName, $"wall.{wall}.config"));
    }

    /// <summary>
    /// Walls are numbered from 1 up to the configured maximum. With MaxWalls of 3, it reads wall.1
    /// to wall.3 configs one after another.
    /// </summary>
    public static List<ControlResponse> GetAllWallConfig(string componentName)
    {
        var responses = new List<ControlResponse>();
        // The maximum is read again on each pass through the loop, so a change to MaxWalls during
        // the loop changes how many walls are read.
        for (var i = 1; i <= MaxWalls[componentName.ToLower()] ; i++)
        {
            // Blocks on each read in turn, so the total time is the sum of all the round trips,
            // and a failed read stops the loop by throwing.
            responses.Add(GetWallConfig(componentName, i).GetAwaiter().GetResult());
        }
        return responses;
    }

    /// <summary>
    /// Function used To set gain value On named component and gain channel
    /// </summary>
    public static Task<ControlResponse> SetInputGain(string componentName,int input,double value, double ramp)
    {
        return SetGain(componentName, input, "input", value,ramp);
    }

    /// <summary>
    /// Function used To set the value for the output gain channel of the named component
    /// </summary>
    public static Task<ControlResponse> SetOutputGain(string componentName,int output,double value, double ramp)
    {
        return SetGain(componentName, output, "output", value, ramp);
    }

    /// <summary>
    /// Function used to get the value for the input gain of the named component
    /// </summary>
    /// <param name="componentName">Named component to get gain value from</param>
    /// <param name="input">Gain Input number value</param>
    /// <returns>ControlResponse</returns>
    public static Task<ControlResponse> GetInputGain(string componentName, int input)
    {
        return GetGain(componentName, input, "input");
    }

    /// <summary>
    /// Function used to get the value for the output Gain of the named component
    /// </summary>
    /// <param name="componentName">Named Component to get gain value from</param>
    /// <param name="output">Output Gain number</param>
    /// <returns>ControlResponse</returns>
    public static Task<ControlResponse> GetOutputGain(string componentName, int output)
    {
        return GetGain(componentName, output, "output");
    }

    /// <summary>
    /// Function that set the mute status for the named component input mute
    /// </summary>
    public static Task<ControlResponse> SetInputMute(string componentName, int input, bool value)
    {
        return SetMute(componentName, input, "input", value);
    }

    /// <summary>
    /// Function that sets the mute status of the named component output mute
    /// </summary>
    public static Task<ControlResponse> SetOutputMute(string componentName, int output, bool value)
    {
        return SetMute(componentName, output, "output", value);
    }

    /// <summary>
    /// Function that gets the mute status for the named component input mute
    /// </summary>
    public static Task<ControlResponse> GetInputMute(string componentName, int input)
    {
        return GetMute(componentName, input, "input");
    }

    /// <summary>
    /// Function that gets the mute value for the named component Output mute
    /// </summary>
    /// <param name="componentName">Named component to get information from</param>
    /// <param name="output">Output number of the mute to get</param>
    /// <returns>ControlResponse</returns>
    public static Task<ControlResponse> GetOutputMute(string componentName, int output)
    {
        return GetMute(componentName, output, "output");
    }

    public static Task<ControlResponse> SetBgmInputGain(string componentName, int input, double value,
        double ramp)
    {
        // BGM input gain uses the layout "bgm.input.N.gain", while BGM output gain puts the number
        // first, as "output.N.bgm.gain".
        return SetGain(componentName, $"bgm.input.{input}.gain", value, ramp);
    }

    public static Task<ControlResponse> GetBgmInputGain(string componentName, int input)
    {
        return GetGain(componentName, $"bgm.input.{input}.gain");
    }

    public static Task<ControlResponse> SetBgmInputMute(string componentName, int input, bool value)
    {
        return SetMute(componentName, $"bgm.input.{input}.mute", value);
    }

    public static Task<ControlResponse> GetBgmInputMute(string componentName, int input)
    {
        return GetMute(componentName, $"bgm.input.{input}.mute");
    }

    public static Task<ControlResponse> SetBgmOutputGain(string componentName, int output, double value,
        double ramp)
    {
        return SetGain(componentName, $"output.{output}.bgm.gain", value, ramp);
    }

    public static Task<ControlResponse> GetBgmOutputGain(string componentName, int output)
    {
        return GetGain(componentName, $"output.{output}.bgm.gain");
    }

    public static Task<ControlResponse> SetBgmOutputMute(string componentName, int output, bool value)
    {
        return SetMute(componentName, $"output.{output}.bgm.mute", value);
    }

    public static Task<ControlResponse> GetBgmOutputMute(string componentName, int output)
    {
        return GetMute(componentName, $"output.{output}.bgm.mute");
    }

    /// <summary>
    /// Reads the "output.N.combined" control through the mute getter, because both are plain gets
    /// by control name.
    /// </summary>
    public static Task<ControlResponse> GetCombinedStatus(string componentName, int output)
    {
        return GetMute(componentName, $"output.{output}.combined");
    }

    /// <summary>
    /// Subscribes to the change group of the named component wall status
    /// </summary>
    public static void SubscribeToWallChanges(string componentName, double wall)
    {
        // Both the open state and the config of the wall are polled together. The alias is indexed
        // directly, so an unregistered name throws instead of being logged.
        var controls = new List<ChangeGroupControlsName>
        {
            new ChangeGroupControlsName
            {
                Name = $"wall.{wall}.open"
            },
            new ChangeGroupControlsName
            {
                Name = $"wall.{wall}.config"
            }
        };
        // This throws KeyNotFoundException when the alias is missing, unlike SubscribeToChanges,
        // which logs the error and returns.
        ChangeGroup.AddComponentGroup(ComponentNames[componentName.ToLower()], controls);
        ChangeGroup.AutoPoll(2);
    }

    /// <summary>
    /// Subscribes to the change group of the gain and mute values, and for outputs the combined state, of a named component channel
    /// </summary>
    /// <param name="componentName">named component</param>
    /// <param name="number">number of the input or output</param>
    /// <param name="type">input or output</param>
    public static void SubscribeToChanges(string componentName, double number, string type)
    {
        if (!ComponentNames.ContainsKey(componentName.ToLower()))
        {
            _logger.Error("Unable to subscribe to Room Combiner Changes {Name}, no component found with this name",
                componentName);
            return;
        }
        var controls = new List<ChangeGroupControlsName>();
        // Only outputs have a combined state, so inputs subscribe to just gain and mute. The type
        // is compared case-insensitively, and goes into the control names in lower case.
        if (type.ToLower() == "output")
            controls.Add(new ChangeGroupControlsName
            {
                Name = $"output.{number}.combined"
            });
        controls.Add(new ChangeGroupControlsName
        {
            Name = $"{type.ToLower()}.{number}.gain"
        });
        controls.Add(new ChangeGroupControlsName
        {
            Name = $"{type.ToLower()}.{number}.mute"
        });
        ChangeGroup.AddComponentGroup(ComponentNames[componentName.ToLower()], controls);
        // Auto polling is restarted at 2 seconds for every subscription.
        ChangeGroup.AutoPoll(2);
    }
    public static int GetMaxWalls(string componentName)
    {
        // Returns 0 for an unknown alias, which makes a loop over walls do nothing rather than
        // throw.
        return !MaxWalls.ContainsKey(componentName.ToLower()) ? 0 : MaxWalls[componentName.ToLower()];
    }
    #endregion
    #region PrivateMethods

    /// <summary>
    /// Function used To set the value for the gain channel of the named component
    /// </summary>
    /// <param name="componentName">named component to set the gain on</param>
    /// <param name="number">number of the gain channel to set</param>
    /// <param name="type">Input or output gain</param>
    /// <param name="value">Value to set for the gain</param>
    /// <param name="ramp">ramp time for the change</param>
    /// <returns>ControlResponse</returns>
    private static Task<ControlResponse> SetGain(string componentName, int number, string type, double value, double ramp)
    {
        var com = new CommunicationObject(Core);
        if (ComponentNames.ContainsKey(componentName.ToLower()))
            componentName = ComponentNames[componentName.ToLower()];
        // For example, type "input" and number 4 address "input.4.gain".
        return Task.Run(async () => await com.SetResponse(componentName, $"{type}.{number}.gain", value, ramp));
    }
    /// <summary>
    /// Function used for 1dB step 0-100% Control
    /// </summary>
    /// <param name="componentName">Named component to set the gain on</param>
    /// <param name="number">number of the gain channel to set</param>
    /// <param name="type">Input or output gain</param>
    /// <param name="percent">Percent Value to set for the gain</param>
    /// <param name="ramp">ramp time for the change</param>
    /// <returns>ControlResponse</returns>
    private static Task<ControlResponse> SetGainPercent(string componentName, int number, string type, float percent, double ramp)
    {
        var com = new CommunicationObject(Core);
        if (ComponentNames.ContainsKey(componentName.ToLower()))
            componentName = ComponentNames[componentName.ToLower()];
        return Task.Run(async () => await com.SetResponse(componentName, $"{type}.{number}.gain", percent, ramp));
    }
    /// <summary>
    /// Function used To get the value for the output gain of the named component
    /// </summary>
    /// <param name="componentName">Named component to get gain value from</param>
    /// <param name="number">Which gain number to get value from</param>
    /// <param name="type">Input or output gain</param>
    /// <returns>ControlResponse</returns>
    private static Task<ControlResponse> GetGain(string componentName, int number, string type)
    {
        // Maps the alias, then reads "{type}.{number}.gain", so the type must be lowercase "input"
        // or "output" to match the processor's naming.
        var com = new CommunicationObject(Core);
        if (ComponentNames.ContainsKey(componentName.ToLower()))
            componentName = ComponentNames[componentName.ToLower()];
        return Task.Run(async () => await com.GetResponse(componentName, $"{type}.{number}.gain"));
    }
    /// <summary>
    /// Function Used to set the mute state for the named component input or outputs
    /// </summary>
    /// <param name="componentName">named component</param>
    /// <param name="number">number of the mute to set</param>
    /// <param name="type">which mute to use</param>
    /// <param name="state">value to set on the mute</param>
    /// <returns>ControlResponse</returns>
    private static Task<ControlResponse> SetMute(string componentName, int number, string type, bool state)
    {
        var com = new CommunicationObject(Core);
        if (ComponentNames.ContainsKey(componentName.ToLower()))
            componentName = ComponentNames[componentName.ToLower()];
        // Sends a boolean to "{type}.{number}.mute", for example "output.2.mute".
        return Task.Run(async () => await com.SetResponse(componentName, $"{type}.{number}.mute", state));
    }
    /// <summary>
    /// Function used To get the mute value for the named component input or outputs
    /// </summary>
    /// <param name="componentName">named component</param>
    /// <param name="number">which mute to get</param>
    /// <param name="type">type of mute to get</param>
    /// <returns>ControlResponse - value from component control</returns>
    private static Task<ControlResponse> GetMute(string componentName, int number, string type)
    {
        var com = new CommunicationObject(Core);
        if (ComponentNames.ContainsKey(componentName.ToLower()))
            componentName = ComponentNames[componentName.ToLower()];
        return Task.Run(async () => await com.GetResponse(componentName, $"{type}.{number}.mute"));
    }
    /// <summary>
    /// Function used To set the value for the gain channel of the named component
    /// </summary>
    /// <param name="componentName">named component to set the gain on</param>
    /// <param name="controlname">Control / input changer name</param>
    /// <param name="value">Value to set for the gain</param>
    /// <param name="ramp">ramp time for the change</param>
    /// <returns>ControlResponse</returns>
    private static Task<ControlResponse> SetGain(string componentName, string controlname, double value, double ramp)
    {
        var com = new CommunicationObject(Core);
        if (ComponentNames.ContainsKey(componentName.ToLower()))
            componentName = ComponentNames[componentName.ToLower()];
        // The control name is used exactly as given, so the caller builds the full path, for
        // example "bgm.input.1.gain".
        return Task.Run(async () => await com.SetResponse(componentName, controlname, value, ramp));
    }
    
    /// <summary>
    /// Function used For 1dB step 0-100% Control
    /// </summary>
    /// <param name="componentName">Named component to set the gain on</param>
    /// <param name="controlname">Control / Input name </param>
    /// <param name="percent">Percent Value to set for the gain </param>
    /// <param name="ramp">ramp time for the change</param>
    /// <returns>ControlResponse</returns>
    private static Task<ControlResponse> SetGainPercent(string componentName, string controlname, float percent, double ramp)
    {
        var com = new CommunicationObject(Core);
        if (ComponentNames.ContainsKey(componentName.ToLower()))
            componentName = ComponentNames[componentName.ToLower()];
        return Task.Run(async () => await com.SetResponse(componentName, controlname, percent, ramp));
    }
    
    /// <summary>
    /// Function used To get the value for the named component input or output gain channel
    /// </summary>
    /// <param name="componentName">Named component to get gain value from</param>
    /// <param name="controlname">Control / input Name</param>
    /// <returns>ControlResponse</returns>
    private static Task<ControlResponse> GetGain(string componentName, string controlname)
    {
        var com = new CommunicationObject(Core);
        if (ComponentNames.ContainsKey(componentName.ToLower()))
            componentName = ComponentNames[componentName.ToLower()];
        return Task.Run(async () => await com.GetResponse(componentName, controlname));
    }
    
    /// <summary>
    /// Function Used to set the mute state for the named component input or outputs
    /// </summary>
    /// <param name="componentName">named component</param>
    /// <param name="controlname">Control / Input name</param>
    /// <param name="value">value to set on the mute</param>
    /// <returns>ControlResponse</returns>
    private static Task<ControlResponse> SetMute(string componentName, string controlname, bool value)
    {
        var com = new CommunicationObject(Core);
        if (ComponentNames.ContainsKey(componentName.ToLower()))
            componentName = ComponentNames[componentName.ToLower()];
        // The boolean is sent to the full control name as given. The same helper also serves the
        // BGM mutes.
        return Task.Run(async () => await com.SetResponse(componentName, controlname, value));
    }
    /// <summary>
    /// Function used To get the mute value for the named component input or outputs
    /// </summary>
    /// <param name="componentName">named component</param>
    /// <param name="controlname">Control / input name</param>
    /// <returns>ControlResponse - value from component control</returns>
    private static Task<ControlResponse> GetMute(string componentName, string controlname)
    {
        var com = new CommunicationObject(Core);
        if (ComponentNames.ContainsKey(componentName.ToLower()))
            componentName = ComponentNames[componentName.ToLower()];
        return Task.Run(async () => await com.GetResponse(componentName, controlname));
    }
    #endregion
    #region EventHandlers
    private static void ChangeGroupOnChangeGroupResponse(object sender, ChangeGroupChange e)
    {
        // Forwards every change from this class's change group, walls and channels alike.
        // Subscribers tell them apart by the control name in the event data.
        DataChanged?.Invoke(null, e);
    }
    #endregion
}
