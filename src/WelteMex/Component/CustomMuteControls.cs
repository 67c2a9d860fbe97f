using WelteMex.ChangeGroup;
using WelteMex.Connection;
using WelteMex.Events;
using Serilog;
using Newtonsoft.Json;

namespace WelteMex.Component;

public static class CustomMuteControls
{
    private static readonly ILogger _logger;

    static CustomMuteControls()
    {
        _logger = Log.ForContext(typeof(CustomMuteControls));
        // Static state is built once per process, so the name map and the change group are shared
        // by every caller of this class.
        ComponentNames ??= new Dictionary<string, string>();
        ChangeGroup ??= ChangeGroupManager.CreateChangeGroup();
        // Every change reported by the shared group is forwarded through DataChanged, whichever
        // component it came from.
        ChangeGroup.ChangeGroupResponse += ChangeGroupOnChangeGroupResponse;
    }

    internal static TaldezaController? Core { get; set; }

    /// <summary>
    /// Triggers when a DataPoint is received
    /// </summary>
    public static event EventHandler<ChangeGroupChange>? DataChanged;
    /// <summary>
    /// Mapped names for components that can be used to call the name on the component 
    /// </summary>
    public static Dictionary<string, string> ComponentNames { get; private set; }
    
    /// <summary>
    /// Used to poll for values
    /// </summary>
    private static ChangeGroupControl ChangeGroup { get; set; }

    /// <summary>
    /// Sets a Mute you can check if the method returned without an error to see if it set correctly
    /// </summary>
    /// <param name="componentName">Usually the whole name the component is using</param>
    public static Task<ControlResponse> SetMute(string componentName, bool value, int output)
    {
        var com = new CommunicationObject(Core);
        // Lookups use the lower-cased name, so keys must be stored in lower case to match;
        // unmapped names are sent to the device unchanged.
        if (ComponentNames.ContainsKey(componentName.ToLower()))
        {
            componentName = ComponentNames[componentName.ToLower()];
        }

        // The control name is built from the output number, so output 3 addresses "mute.3".
        return Task.Run(async () => await com.SetResponse( componentName, $"mute.{output}", value));
    }
    /// <summary>
    /// Gets a Mute you can check if the method returned without an error to see if it set correctly
    /// </summary>
    /// <param name="componentName">Usually the whole name the component is using</param>
    public static Task<ControlResponse> GetMute(string componentName, int output)
    {
        var com = new CommunicationObject(Core);
        if (ComponentNames.ContainsKey(componentName.ToLower()))
        {
            componentName = ComponentNames[componentName.ToLower()];
        }
        return Task.Run(async () => await com.GetResponse( componentName, $"mute.{output}"));
    }
    

    /// <summary>
    /// Used to subscribe to the Mute components
    /// </summary>
    public static void SubscribeToChanges(string componentName, double output)
    {
        // Unlike SetMute and GetMute, subscribing needs a mapped name; unmapped names are logged
        // and ignored.
        if (!ComponentNames.ContainsKey(componentName.ToLower()))
        {
            _logger.Error("Unable to subscribe to Custom Mute Changes {Name}, no component found with this name",
                componentName);
            return;
        }
        List<ChangeGroupControlsName> controls = new()
        {
            new ChangeGroupControlsName(){Name = $"mute.{output}"}
        };
        
        ChangeGroup.AddComponentGroup(ComponentNames[componentName.ToLower()], controls);
        // Polling is restarted on each subscription with the same interval, 2.
        ChangeGroup.AutoPoll(2);
    }

    private static void ChangeGroupOnChangeGroupResponse(object? sender, ChangeGroupChange e)
    {
        DataChanged?.Invoke(null, e);
    }
    
    
}
