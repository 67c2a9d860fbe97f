using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using WelteMex.ChangeGroup;
using WelteMex.Connection;
using WelteMex.Events;
using Serilog;

namespace WelteMex.Component;

/// <summary>
/// Static wrapper for router components. Each call resolves the component name through
/// ComponentNames and addresses the control for one output. For example, output 2 becomes
/// "select.2" and "mute.2".
/// </summary>
public static class RouterControls
{
    /// <summary>
    /// ChangeGroupManager.Core must be set before this class is first used, because building the
    /// change group subscribes to that core's CoreEvent. CreateChangeGroup returns any existing
    /// group, so this group is shared and DataChanged also fires for controls subscribed through
    /// other classes.
    /// </summary>
    static RouterControls()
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
    /// Set a new route to the device.
    /// This will take a moment to set
    /// This function is used to change routes on the device
    /// Routes are used for changing sources to other locations
    /// I.E source 1(audio recorded on computer)
    /// could be moved to output 2(HDMI on display)
    /// This would be set as follows:
    /// SetRoute("qsys component name",2,1);
    /// // 1 = source/input
    /// // 2 = output/destination
    /// // source data will only change on output
    /// // if the returned data doesn't match you will need to worry about it
    /// </summary>
    public static Task<ControlResponse> SetRoute(string componentName, double output, double input)
    {
        var com = new CommunicationObject(Core);
        // The lookup lowercases the name, so keys in ComponentNames must be stored in lower case
        // to match. A name with no entry is sent unchanged.
        if (ComponentNames.ContainsKey(componentName.ToLower())) componentName = ComponentNames[componentName.ToLower()];
        // Setting a route also unmutes that output. The unmute is not awaited, so the returned
        // task reports only the select change, and the two requests may finish in either order.
        _ = Task.Run(async () => await com.SetResponse(componentName, $"mute.{output}", false));
        return Task.Run(async () => await com.SetResponse(componentName, $"select.{output}", input));
    }

    /// <summary>
    /// Get the current route to the device.
    /// This will take a moment to return data with the current input reading
    /// This function is used to get a route on the device
    /// Routes are used for changing sources to other locations
    /// I.E source 1(audio recorded on computer)
    /// could be moved to output 2(HDMI on display)
    /// This would be called as follows:
    /// GetRoute("qsys component name",2);
    /// // 2 = output destination
    /// // returned data will be the current source being delivered to that output
    /// // if the returned data doesn't match you will need to worry about it
    /// </summary>
    /// <param name="componentName"></param>
    /// <param name="output"></param>
    /// <returns></returns>
    public static Task<ControlResponse> GetRoute(string componentName, double output)
    {
        var com = new CommunicationObject(Core);
        if (ComponentNames.ContainsKey(componentName.ToLower())) componentName = ComponentNames[componentName.ToLower()];
        return Task.Run(async () => await com.GetResponse(componentName, $"select.{output}"));
    }

    /// <summary>
    /// Set the mute state to the device.
    /// This will take a moment to change the current mute state
    /// This function is used to change mute on an output device without changing its route
    /// This would be set as follows:
    /// SetMute("qsys component name",2,false);
    /// // 2 = output destination
    /// // data will only change on selected output
    /// // if the returned data doesn't match you will need to worry about it
    /// </summary>
    public static Task<ControlResponse> SetMute(string componentName, double output, bool value)
    {
        var com = new CommunicationObject(Core);
        if (ComponentNames.ContainsKey(componentName.ToLower())) componentName = ComponentNames[componentName.ToLower()];
        return Task.Run(async () => await com.SetResponse(componentName, $"mute.{output}", value));
    }

    /// <summary>
    /// Get the mute state of the device.
    /// This will take a moment to return data with the current mute state
    /// This function is used to get the mute state on a specific output
    /// Routes are used for changing sources to other locations
    /// I.E source 1(audio recorded on computer)
    /// could be moved to output 2(HDMI on display)
    /// This would be called as follows:
    /// GetMute("qsys component name",2);
    /// // 2 = output destination
    /// // returned data will be the current state of that output
    /// // if the returned data doesn't match you will need to worry about it
    /// </summary>
    /// <param name="componentName"></param>
    /// <param name="output"></param>
    /// <returns></returns>
    public static Task<ControlResponse> GetMute(string componentName, double output)
    {
        var com = new CommunicationObject(Core);
        if (ComponentNames.ContainsKey(componentName.ToLower())) componentName = ComponentNames[componentName.ToLower()];
        return Task.Run(async () => await com.GetResponse(componentName, $"mute.{output}"));
    }
    
    /// <summary>
    /// Subscribe to change events for the two types of property changes
    /// An event will occur when data changes for a route
    /// Events will only occur for the selected component name
    /// Event will return input and output as well as select or mute data
    /// This connection will automatically poll for data changes
    /// The poll will take a moment to start for the initial values
    /// </summary>
    /// <param name="componentName"></param>
    public static void SubscribeToChanges(string componentName, double output)
    {
        // Unlike the set and get calls, subscribing requires the name to be present in
        // ComponentNames. An unknown name is logged and nothing is added.
        if (!ComponentNames.ContainsKey(componentName.ToLower()))
        {
            _logger.Error("Unable to subscribe to Router Changes {Name}, no component found with this name", componentName);
            return;
        }

        var ctrls = new List<ChangeGroupControlsName>();
        var select = new ChangeGroupControlsName { Name = $"select.{output}" };
        var mute = new ChangeGroupControlsName { Name = $"mute.{output}" };
        ctrls.Add(select);
        ctrls.Add(mute);
        // The returned task is not awaited, so this method returns before the request has been
        // sent to the core.
        ChangeGroup.AddComponentGroup(ComponentNames[componentName.ToLower()], ctrls);
        // The auto poll rate is sent again, as 2 seconds, on every subscribe. Results arrive
        // through CoreEvent rather than a callback.
        ChangeGroup.AutoPoll(2);
    }

    private static void ChangeGroupOnChangeGroupResponse(object? sender, ChangeGroupChange e)
    {
        // Sender is null because the class is static. The change itself names the control.
        DataChanged?.Invoke(null, e);
    }
    
    private static readonly ILogger _logger = Log.ForContext(typeof(RouterControls));
}
