/*
 * Controls the gain and mute of named components and reports changes to them. Each call lowercases
 * the caller's name and, if it is a key in ComponentNames, swaps in the mapped component name. It
 * then sends a get or set request through a CommunicationObject built from Core.
 * SubscribeToChanges registers both the "gain" and "mute" controls with this class's own change
 * group. Every response from that group is passed on through DataChanged. MinMaxGains stores a
 * GainLimits pair under a string key.
 */
using WelteMex.ChangeGroup;
using WelteMex.Events;
using Serilog;

namespace WelteMex.Component;

    
public static class GainControls
{
    private static readonly ILogger Logger;
    
    public static event EventHandler<ChangeGroupChange>? DataChanged;
    
    internal static TaldezaController Core { get; set; }
        
    public static Dictionary<string, string> ComponentNames { get; private set; }
    
    public static Dictionary<string, GainLimits> MinMaxGains { get; private set; }
    
    private static ChangeGroupControl ChangeGroup { get; set; }

    /// <summary>
    /// The static constructor runs before the first static member access, so the change group and
    /// its handler are ready before any subscription.
    /// </summary>
    static GainControls()
    {
        Logger = Log.ForContext(typeof(GainControls));
        
        ComponentNames ??= new Dictionary<string, string>();
        MinMaxGains ??= new Dictionary<string, GainLimits>();
        ChangeGroup ??= ChangeGroupManager.CreateChangeGroup();
        ChangeGroup.ChangeGroupResponse += ChangeGroupOnChangeGroupResponse;
    }

    /// <summary>
    /// Writes value to the "gain" control; ramp is passed along with it to SetResponse.
    /// </summary>
    public static Task<ControlResponse> SetGain(string componentName, double value, double ramp)
    {
        Connection.CommunicationObject com = new Connection.CommunicationObject(Core);
        if (ComponentNames.ContainsKey(componentName.ToLower()))
        {
            componentName = ComponentNames[componentName.ToLower()];
        }
            
        // The request runs on the thread pool, and the returned task finishes with the
        // controller's response.
        return Task.Run(async () => await com.SetResponse(componentName, "gain", value, ramp));
    }
    
    /// <summary>
    /// Sends percent as the value of the "gain" control together with ramp, through the same
    /// SetResponse path that SetGain uses.
    /// </summary>
    public static Task<ControlResponse> SetGainPercent(string componentName, float percent, double ramp, int output, bool fader = true)
    {
        Connection.CommunicationObject com = new Connection.CommunicationObject(Core);
        if (ComponentNames.ContainsKey(componentName.ToLower()))
        {
            componentName = ComponentNames[componentName.ToLower()];
        }
            
        return Task.Run(async () => await com.SetResponse(componentName, "gain", percent, ramp));
    }
    
    public static Task<ControlResponse> GetGain(string componentName)
    {
        Connection.CommunicationObject com = new Connection.CommunicationObject(Core);
        if (ComponentNames.ContainsKey(componentName.ToLower()))
        {
            componentName = ComponentNames[componentName.ToLower()];
        }
            
        return Task.Run(async () => await com.GetResponse(componentName, "gain"));
    }
        
    /// <summary>
    /// The bool is written to the "mute" control of the resolved component.
    /// </summary>
    public static Task<ControlResponse> SetMute(string componentName, bool value)
    {
        Connection.CommunicationObject com = new Connection.CommunicationObject(Core);
        if (ComponentNames.ContainsKey(componentName.ToLower()))
        {
            componentName = ComponentNames[componentName.ToLower()];
        }
        
        return Task.Run(async () => await com.SetResponse(componentName, "mute", value));
    }
        
    /// <summary>
    /// Reads the "mute" control, resolving the name in the same way as the gain methods.
    /// </summary>
    public static Task<ControlResponse> GetMute(string componentName)
    {
        Connection.CommunicationObject com = new Connection.CommunicationObject(Core);
        if (ComponentNames.ContainsKey(componentName.ToLower()))
        {
            componentName = ComponentNames[componentName.ToLower()];
        }
            
        return Task.Run(async () => await com.GetResponse(componentName, "mute"));
    }

    public static void SubscribeToChanges(string componentName)
    {
        // An unknown name is logged and the method returns, whereas the set and get methods pass
        // unknown names straight to the controller.
        if (!ComponentNames.ContainsKey(componentName.ToLower()))
        {
            Logger.Error("Unable to subscribe to Gain Changes {Name}, no component found with this name", componentName);
            return;
        }

        var controlsList = new List<ChangeGroupControlsName>();

        // Gain and mute are both registered in one call, so a single subscription reports changes
        // to either control.
        ChangeGroupControlsName gain = new ChangeGroupControlsName()
        {
            Name = "gain"
        };
        ChangeGroupControlsName mute = new ChangeGroupControlsName()
        {
            Name = "mute"
        };
        controlsList.Add(gain);
        controlsList.Add(mute);
        
        ChangeGroup.AddComponentGroup(ComponentNames[componentName.ToLower()], controlsList);

        ChangeGroup.AutoPoll(2);

    }
    
    private static void ChangeGroupOnChangeGroupResponse(object? sender, ChangeGroupChange e)
    {
        // The event is forwarded with a null sender, since a static class has no instance.
        DataChanged?.Invoke(null, e);
    }
}

/// <summary>
/// Holds a maximum and minimum level pair; this is the value type of MinMaxGains.
/// </summary>
public class GainLimits
{
    public double MaxLevel { get; set; }
    public double MinLevel { get; set; }
}
