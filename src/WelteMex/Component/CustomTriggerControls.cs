/*
 * Reads, writes and watches numbered trigger controls on named components, using the same pattern
 * as the toggle controls but a separate change group. Names are lowercased and mapped through
 * ComponentNames before being sent. Every call uses a CommunicationObject built from Core. Changes
 * reported by the change group are forwarded unchanged through DataChanged.
 */
using WelteMex.ChangeGroup;
using WelteMex.Events;
using Serilog;

namespace WelteMex.Component;

public static class CustomTriggerControls
{
    /// <summary>
    /// This runs once before the first use of any static member, so the response handler is
    /// attached before any subscription is added.
    /// </summary>
    static CustomTriggerControls()
    {
        _logger = Log.ForContext(typeof(CustomTriggerControls));
        
        ComponentNames ??= new Dictionary<string, string>();
        ChangeGroup ??= ChangeGroupManager.CreateChangeGroup();
        ChangeGroup.ChangeGroupResponse += ChangeGroupOnChangeGroupResponse;
    }

    public static event EventHandler<ChangeGroupChange>? DataChanged;
        
    private static readonly ILogger _logger;

    private static ChangeGroupControl ChangeGroup { get; set; }
    
    /// <summary>
    /// The controller that each request goes through; it must be assigned before SetState or
    /// GetState can reach it.
    /// </summary>
    internal static TaldezaController Core { get; set; }
        
    public static Dictionary<string, string> ComponentNames { get; private set; }
    
    public static Task<ControlResponse> SetState(string componentName, double output, bool value)
    {
        // The control name is built from the output number, so output 2 becomes "trigger.2".
        string controlName = "trigger." + output;
        Connection.CommunicationObject com = new Connection.CommunicationObject(Core);
        // The name is resolved through ComponentNames only when its lowercased form is a key;
        // otherwise the caller's string is sent as given.
        if (ComponentNames.ContainsKey(componentName.ToLower()))
        {
            componentName = ComponentNames[componentName.ToLower()];
        }
            
        // The bool is written to the trigger control, and the task completes when SetResponse
        // finishes.
        return Task.Run(async () => await com.SetResponse(componentName, controlName, value));
    }
        
    public static Task<ControlResponse> GetState(string componentName, double output)
    {
        string controlName = "trigger." + output;
        Connection.CommunicationObject com = new Connection.CommunicationObject(Core);
        if (ComponentNames.ContainsKey(componentName.ToLower()))
        {
            componentName = ComponentNames[componentName.ToLower()];
        }
            
        return Task.Run(async () => await com.GetResponse(componentName, controlName));
    }

    public static  void SubscribeToChanges(string componentName, double output)
    {
        // A name missing from ComponentNames is logged as an error, and nothing is added to the
        // change group.
        if (!ComponentNames.ContainsKey(componentName.ToLower()))
        {
            _logger.Error("Unable to subscribe to Custom Trigger Changes {Name}, no component found with this name", componentName);
            return;
        }

        var controlsList = new List<ChangeGroupControlsName>();
        string name = "trigger." + output;

        ChangeGroupControlsName customName = new ChangeGroupControlsName()
        {
            Name = name
        };
        controlsList.Add(customName);
        
        ChangeGroup.AddComponentGroup(ComponentNames[componentName.ToLower()], controlsList);

        ChangeGroup.AutoPoll(2);
    }
    
    private static void ChangeGroupOnChangeGroupResponse(object? sender, ChangeGroupChange e)
    {
        // The event is raised with a null sender, because a static class has no instance to pass.
        DataChanged?.Invoke(null, e);
    }
}
