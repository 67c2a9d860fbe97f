using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using WelteMex.ChangeGroup;
using WelteMex.Connection;
using WelteMex.Events;
using Serilog;

namespace WelteMex.Component;

/// <summary>
/// Static wrapper for toggle components. The output index builds the control name, for example
/// output 1 becomes "toggle.1".
/// </summary>
public static class ToggleControls
{
    /// <summary>
    /// ChangeGroupManager.Core must be set before first use, because the change group constructor
    /// subscribes to its CoreEvent. The change group is shared with the router and snapshot
    /// classes.
    /// </summary>
    static ToggleControls()
    {
        if (ComponentNames == null) ComponentNames = new Dictionary<string, string>();
        ChangeGroup = ChangeGroupManager.CreateChangeGroup();
        ChangeGroup.ChangeGroupResponse += ChangeGroupOnChangeGroupResponse;
    }

    internal static TaldezaController? Core { get; set; }
    /// <summary>
    /// Event handling for change group events
    /// Change group events must first be subscribed to
    /// </summary>
    public static event EventHandler<ChangeGroupChange>? DataChanged;
    /// <summary>
    /// Use to overwrite any names being used in the project
    /// Could be used to match names to specific control instances 
    /// </summary>
    public static Dictionary<string, string> ComponentNames { get; private set; }
    /// <summary>
    /// Generic change group class for subscription to changes
    /// Polling will need to be started manually
    /// Or change group will need to be configured to poll
    /// </summary>
    private static ChangeGroupControl ChangeGroup { get; set; }
    
    /// <summary>
    /// Set a new toggle value to the device.
    /// This will take a moment to set
    /// This function is used to change toggle state on the device
    /// A toggle can be used for many reasons
    /// Often toggle would be used for relays but can also be used with a switch in the design
    /// If you are using the toggle for mute use this with caution, mute should be used to provide better functionality when attempting to mute
    /// This would be set as follows:
    /// SetState("qsys component name",1,false);
    /// // 1 = output
    /// // data will only change on selected ouput
    /// // if the returned data doesn't match you will need to worry about it
    /// </summary>
    public static Task<ControlResponse> SetState(string componentName, double output, bool value)
    {
        var com = new CommunicationObject(Core);
        // Keys in ComponentNames must be lower case, because the lookup lowercases the name. An
        // unmatched name is sent unchanged.
        if (ComponentNames.ContainsKey(componentName.ToLower())) componentName = ComponentNames[componentName.ToLower()];
        return Task.Run(async () => await com.SetResponse(componentName, $"toggle.{output}", value));
    }
    
    /// <summary>
    /// Get the toggle state from the device.
    /// This will take a moment to return a value
    /// This function is used to gain the toggle state from an input on the device
    /// A toggle can be used for many reasons
    /// Often toggle would be used for relays but can also be used with a switch in the design
    /// If you are using the toggle for mute use this with caution, mute should be used to provide better functionality when attempting to mute
    /// This would be called as follows:
    /// GetState("qsys component name",1);
    /// // 1 = output destination
    /// // returned data will be the current state of that output
    /// // if the returned data doesn't match you will need to worry about it
    /// </summary>
    /// <param name="componentName"></param>
    /// <param name="output"></param>
    /// <returns></returns>
    public static Task<ControlResponse> GetState(string componentName, double output)
    {
        var com = new CommunicationObject(Core);
        if (ComponentNames.ContainsKey(componentName.ToLower())) componentName = ComponentNames[componentName.ToLower()];
        return Task.Run(async () => await com.GetResponse(componentName, $"toggle.{output}"));
    }
    /// <summary>
    /// Subscribe to change events
    /// An event will occur when toggle data changes for a input
    /// Events will only occur for the selected component name
    /// Event will return input as well as toggle data
    /// This connection will automatically poll for data changes
    /// The poll will take a moment to start for the initial values
    /// </summary>
    /// <param name="componentName"></param>
    public static void SubscribeToChanges(string componentName, double output)
    {
        // Subscribing needs a registered name. An unknown one is logged and no controls are added.
        if (!ComponentNames.ContainsKey(componentName.ToLower()))
        {
            _logger.Error("Unable to subscribe to Toggle Changes {Name}, no component found with this name", componentName);
            return;
        }
        
        var ctrls = new List<ChangeGroupControlsName>();
        var toggle = new ChangeGroupControlsName{Name = $"toggle.{output}"};
        ctrls.Add(toggle);
        // Not awaited, so the request to the core may still be in flight when this method returns.
        ChangeGroup.AddComponentGroup(ComponentNames[componentName.ToLower()], ctrls);
        // Resets auto polling to 2 seconds each time. Changes arrive through CoreEvent and are
        // raised from DataChanged.
        ChangeGroup.AutoPoll(2);
    }
    
    private static void ChangeGroupOnChangeGroupResponse(object? sender, ChangeGroupChange e)
    {
        // The sender is null. Handlers see changes from every control in the shared group, not
        // only toggles.
        DataChanged?.Invoke(null, e);
    }
    
    private static readonly ILogger _logger = Log.ForContext(typeof(ToggleControls));
}
