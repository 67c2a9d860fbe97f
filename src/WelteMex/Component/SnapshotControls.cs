using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using WelteMex.ChangeGroup;
using WelteMex.Connection;
using WelteMex.Events;
using Serilog;

namespace WelteMex.Component;

/// <summary>
/// Static wrapper for snapshot components. Triggers press and then release a button control, for
/// example "load.2", after the name is resolved through ComponentNames.
/// </summary>
public static class SnapshotControls
{
    /// <summary>
    /// ChangeGroupManager.Core must be set before first use, because the change group constructor
    /// subscribes to its CoreEvent. The group is shared with the other control classes, so
    /// DataChanged receives their changes too.
    /// </summary>
    static SnapshotControls()
    {
        if (ComponentNames == null) ComponentNames = new Dictionary<string, string>();
        ChangeGroup = ChangeGroupManager.CreateChangeGroup();
        ChangeGroup.ChangeGroupResponse += ChangeGroupOnChangeGroupResponse;
    }

    /// <summary>
    /// Event handling for change group events
    /// Change group events must first be subscribed to
    /// </summary>
    public static event EventHandler<ChangeGroupChange>? DataChanged;

    internal static TaldezaController? Core { get; set; }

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
    /// Subscribe to change events
    /// An event will occur when data changes for a snapshot
    /// Events will only occur for the selected component name
    /// Event will return number of the snapshot that is changing
    /// This connection will automatically poll for data changes
    /// The poll will take a moment to start for the initial values
    /// </summary>
    /// <param name="componentName"></param>
    public static void SubscribeToChanges(string componentName, int number)
    {
        // Only names registered in ComponentNames can be subscribed. Any other name is logged and
        // ignored.
        if (!ComponentNames.ContainsKey(componentName.ToLower()))
        {
            _logger.Error("Unable to subscribe to Snapshot Changes {Name}, no component found with this name", componentName);
            return;
        }

        var ctrls = new List<ChangeGroupControlsName>();
        var load = new ChangeGroupControlsName { Name = $"load.{number}" };
        ctrls.Add(load);
        // AddComponentGroup is not awaited, so the subscription request may still be pending when
        // this returns.
        ChangeGroup.AddComponentGroup(ComponentNames[componentName.ToLower()], ctrls);
        ChangeGroup.AutoPoll(2);
    }
    
    /// <summary>
    /// Trigger a snapshot recall from the component
    /// This will call the snapshot button assigned to that number
    /// Snaps are numbered 1-10
    /// This will take a moment to load
    /// This function is used to trigger snapshots
    /// It would be called as follows
    /// TriggerLoad("qsys component name",2);
    /// Replace 2 with the snapshot button number
    /// If there is an denied action from an operator this will not trigger a snapshot load
    /// NOTE: If a GainButton or IntegerButton is used the value of the button will increment
    /// but will not signal the responding component
    /// </summary>
    /// <param name="componentName"></param>
    /// <param name="number"></param>
    /// <returns></returns>
    public static Task<ControlResponse> TriggerLoad(string componentName, double number)
    {
        var com = new CommunicationObject(Core);
        // Keys must be lower case, because the lookup lowercases the name. A name with no entry
        // passes through unchanged.
        if (ComponentNames.ContainsKey(componentName.ToLower())) componentName = ComponentNames[componentName.ToLower()];
        // The release (false) goes out once the press (true) is answered. The returned task covers
        // both and gives the release's result.
        return Task.Run(async () =>
        {
            await com.SetResponse(componentName, $"load.{number}", true);
            return await com.SetResponse(componentName, $"load.{number}", false);
        });
    }
    /// <summary>
    /// Trigger a snapshot save on the component
    /// This will call the snapshot button assigned to that number
    /// Snaps are numbered 1-10
    /// This will take a moment to save
    /// This function is used to trigger snapshots
    /// It would be called as follows
    /// TriggerSave("qsys component name",2);
    /// Replace 2 with the snapshot button number
    /// NOTE: If a GainButton or IntegerButton is used the value of the button will increment
    /// but will not signal the responding component
    /// </summary>
    /// <param name="componentName"></param>
    /// <param name="number"></param>
    /// <returns></returns>
    public static Task<ControlResponse> TriggerSave(string componentName, double number)
    {
        var com = new CommunicationObject(Core);
        if (ComponentNames.ContainsKey(componentName.ToLower())) componentName = ComponentNames[componentName.ToLower()];
        // Same press and release pattern as load. Only the release result is returned.
        return Task.Run(async () =>
        {
            await com.SetResponse(componentName, $"save.{number}", true);
            return await com.SetResponse(componentName, $"save.{number}", false);
        });
    }
    /// <summary>
    /// Trigger a last snapshot recall from the component
    /// Last will always be the last snapshot actioned
    /// This will take a moment to load
    /// This function is used to trigger snapshots
    /// It would be called as follows
    /// TriggerLast("qsys component name",1);
    /// The snapshot number will always be 1 for this action
    /// If there is an denied action from an operator this will not trigger a snapshot load
    /// NOTE: If a GainButton or IntegerButton is used the value of the button will increment
    /// but will not signal the responding component
    /// </summary>
    /// <param name="componentName"></param>
    /// <param name="number"></param>
    /// <returns></returns>
    public static Task<ControlResponse> TriggerLast(string componentName, double number)
    {
        var com = new CommunicationObject(Core);
        if (ComponentNames.ContainsKey(componentName.ToLower())) componentName = ComponentNames[componentName.ToLower()];
        // The number is placed in the control name as given, for example 1 becomes "last.1".
        return Task.Run(async () =>
        {
            await com.SetResponse(componentName, $"last.{number}", true);
            return await com.SetResponse(componentName, $"last.{number}", false);
        });
    }
    
    /// <summary>
    /// Trigger a snapshot recall match from the component
    /// This will call the snapshot button assigned to that number
    /// Snaps are numbered 1-10
    /// This will take a moment to load
    /// This function is used to set a specific snapshot as current
    /// Match is only a small move therefore loads faster than the load command
    /// It would be called as follows
    /// TriggerMatch("qsys component name",2);
    /// Replace 2 with the snapshot button number
    /// NOTE: If a GainButton or IntegerButton is used the value of the button will increment
    /// but will not signal the responding component
    /// </summary>
    /// <param name="componentName"></param>
    /// <param name="number"></param>
    /// <returns></returns>
    public static Task<ControlResponse> TriggerMatch(string componentName, double number)
    {
        var com = new CommunicationObject(Core);
        if (ComponentNames.ContainsKey(componentName.ToLower())) componentName = ComponentNames[componentName.ToLower()];
        // Same press and release pattern. Only the release result is returned to the caller.
        return Task.Run(async () =>
        {
            await com.SetResponse(componentName, $"match.{number}", true);
            return await com.SetResponse(componentName, $"match.{number}", false);
        });
    }

    /// <summary>
    /// Set a specific ramp time for snapshot changes
    /// If ramp time is not set it will call the native ramp times set for the snapshot
    /// This will take a moment to change
    /// </summary>
    /// <param name="componentName"></param>
    /// <param name="value"></param>
    /// <returns></returns>
    public static Task<ControlResponse> SetRampTime(string componentName, double value)
    {
        var com = new CommunicationObject(Core);
        if (ComponentNames.ContainsKey(componentName.ToLower())) componentName = ComponentNames[componentName.ToLower()];
        // One ramp time per component. The value is sent as is to "ramp.time".
        return Task.Run(async () => await com.SetResponse(componentName, "ramp.time", value));
    }

    private static void ChangeGroupOnChangeGroupResponse(object? sender, ChangeGroupChange e)
    {
        // Raised with a null sender because the class is static.
        DataChanged?.Invoke(null, e);
    }
    
    private static readonly ILogger _logger = Log.ForContext(typeof(SnapshotControls));
}
