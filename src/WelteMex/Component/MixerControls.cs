/*
 * Reads and writes input, output and crosspoint gains and mutes on named mixer components. It also
 * reports each mixer's input and output counts and watches chosen controls for changes. The public
 * methods build a control name from the channel numbers and hand it to private helpers. Each
 * helper lowercases the caller's name, maps it through ComponentNames if a key matches, and sends
 * the request through a CommunicationObject built from Core. Subscriptions go to one change group
 * whose responses are re-raised as DataChanged. MaxInputs and MaxOutputs are keyed directly by the
 * lowercased caller name, not by the mapped component name.
 */
using WelteMex.ChangeGroup;
using WelteMex.Events;
using Serilog;

namespace WelteMex.Component;

public static class MixerControls
{
    public static event EventHandler<ChangeGroupChange>? DataChanged;
    
    private static readonly ILogger _logger;

    /// <summary>
    /// Runs once before the first static member access, so the change group and handler exist
    /// before any SubscribeToChanges call.
    /// </summary>
    static MixerControls()
    {
        _logger = Log.ForContext(typeof(MixerControls));
        
        ComponentNames ??= new Dictionary<string, string>();
        MaxInputs ??= new Dictionary<string, int>();
        MaxOutputs ??= new Dictionary<string, int>();

        // The change group is assigned outright here, because the static constructor runs only
        // once per class.
        ChangeGroup = ChangeGroupManager.CreateChangeGroup();
            
        ChangeGroup.ChangeGroupResponse += ChangeGroupOnChangeGroupResponse;

    }

    private static ChangeGroupControl ChangeGroup { get; set; }

    /// <summary>
    /// The controller every helper passes to its CommunicationObject; it must be set before any
    /// gain or mute request is made.
    /// </summary>
    internal static TaldezaController Core { get; set; }
        
    public static Dictionary<string, string> ComponentNames { get; private set; }
        
    /// <summary>
    /// Holds the input count per mixer, keyed by the lowercased name that callers pass to
    /// GetMaxInputs.
    /// </summary>
    public static Dictionary<string, int> MaxInputs { get; private set; }
    
    /// <summary>
    /// Holds the output count per mixer; read only through GetMaxOutputs with a lowercased key.
    /// </summary>
    public static Dictionary<string, int> MaxOutputs { get; private set; }

    
    

   
    /// <summary>
    /// The type string "input" makes the helper build, for example, "input.3.gain" for input 3.
    /// </summary>
    public static Task<ControlResponse> SetInputGain(string componentName, int input, double value, double ramp)
    {
        return SetGain(componentName, input, "input", value, ramp);
    }
    
    /// <summary>
    /// Uses the same helper with "output", so output 4 targets "output.4.gain".
    /// </summary>
    public static Task<ControlResponse> SetOutputGain(string componentName, int output, double value, double ramp)
    {
        return SetGain(componentName, output, "output", value, ramp);
    }

    /// <summary>
    /// Reads "input.N.gain" through the numbered GetGain overload.
    /// </summary>
    public static Task<ControlResponse> GetInputGain(string componentName, int input)
    {
        return GetGain(componentName, input, "input");
    }
    
    public static Task<ControlResponse> GetOutputGain(string componentName, int output)
    {
        return GetGain(componentName, output, "output");
    }
        
    /// <summary>
    /// SetMute builds "input.N.mute", so input 2 writes true or false to "input.2.mute".
    /// </summary>
    public static Task<ControlResponse> SetInputMute(string componentName, int input, bool value)
    {
        return SetMute(componentName, input, "input", value);
    }
	
	public static Task<ControlResponse> SetOutputMute(string componentName, int output, bool value)
    {
        return SetMute(componentName, output, "output", value);
    }
        
    /// <summary>
    /// Reads "input.N.mute" through the private GetMute helper.
    /// </summary>
    public static Task<ControlResponse> GetInputMute(string componentName, int input)
    {
        return GetMute(componentName, input, "input");
    }
    
    public static Task<ControlResponse> GetOutputMute(string componentName, int output)
    {
        return GetMute(componentName, output, "output");
    }
        
    /// <summary>
    /// The crosspoint name is built here and sent through the named-control SetGain overload, so
    /// input 2 and output 5 give "input.2.output.5.gain".
    /// </summary>
    public static Task<ControlResponse> SetCrosspointGain(string componentName, int input, int output, double value, double ramp)
    {
        return SetGain(componentName, $"input.{input}.output.{output}.gain", value, ramp);
    }

    /// <summary>
    /// Builds the same crosspoint name as SetCrosspointGain and reads it through the named-control
    /// GetGain.
    /// </summary>
    public static Task<ControlResponse> GetCrosspointGain(string componentName, int input, int output)
    {
        return GetGain(componentName, $"input.{input}.output.{output}.gain");
    }
        
    public static int GetMaxInputs(string componentName)
    {
        // A missing name is logged and 0 is returned, so callers cannot tell an unknown mixer from
        // one with no inputs.
        if (!MaxInputs.ContainsKey(componentName.ToLower()))
        {
            _logger.Error("Unable to get Max Inputs {Name}, no component found with this name", componentName);
            return 0;
        }

        return MaxInputs[componentName.ToLower()];
    }
    
    public static int GetMaxOutputs(string componentName)
    {
        // Behaves like GetMaxInputs but reads MaxOutputs, again returning 0 with a logged error
        // when the key is missing.
        if (!MaxOutputs.ContainsKey(componentName.ToLower()))
        {
            _logger.Error("Unable to get Max Outputs {Name}, no component found with this name", componentName);
            return 0;
        }

        return MaxOutputs[componentName.ToLower()];
    }
        
    /// <summary>
    /// The type is put into the names as given, so passing "input" with number 1 watches
    /// "input.1.gain" and "input.1.mute".
    /// </summary>
    public static void SubscribeToChanges(string componentName, double number, string type)
    {
        // An unregistered name is logged and dropped, while the set and get paths send unknown
        // names through unchanged.
        if (!ComponentNames.ContainsKey(componentName.ToLower()))
        {
            _logger.Error("Unable to subscribe to Mixer Changes {Name}, no component found with this name", componentName);
            return;
        }

        var controlsList = new List<ChangeGroupControlsName>();
        string mute = $"{type}.{number}.mute";
        string gain = $"{type}.{number}.gain";

        ChangeGroupControlsName gainName = new ChangeGroupControlsName()
        {
            Name = gain
        };
        ChangeGroupControlsName muteName = new ChangeGroupControlsName()
        {
            Name = mute
        };
        controlsList.Add(gainName);
        controlsList.Add(muteName);
        // Both the gain and the mute control go in one call, so either one changing is reported
        // through the shared group.
        ChangeGroup.AddComponentGroup(ComponentNames[componentName.ToLower()], controlsList);

        ChangeGroup.AutoPoll(2);
    }
    
    /// <summary>
    /// Overload resolution picks this version when the third argument is a number, and it watches
    /// only the crosspoint gain.
    /// </summary>
    public static void SubscribeToChanges(string componentName, double input,double output)
    {
        if (!ComponentNames.ContainsKey(componentName.ToLower()))
        {
            _logger.Error("Unable to subscribe to Mixer Crosspoint Changes {Name}, no component found with this name", componentName);
            return;
        }

        var controlsList = new List<ChangeGroupControlsName>();
        // With input 1 and output 2 this gives "input.1.output.2.gain", the same form
        // SetCrosspointGain writes.
        string gainName = $"input.{input}.output.{output}.gain";


        ChangeGroupControlsName name = new ChangeGroupControlsName()
        {
            Name = gainName
        };
        controlsList.Add(name);
        ChangeGroup.AddComponentGroup(ComponentNames[componentName.ToLower()], controlsList);

        ChangeGroup.AutoPoll(2);
    }


    private static void ChangeGroupOnChangeGroupResponse(object? sender, ChangeGroupChange e)
    {
        // Forwards each response from the group with a null sender, since no instance exists.
        DataChanged?.Invoke(null, e);
    }

    /// <summary>
    /// Helper for fully formed control names, such as crosspoints, which are sent exactly as built.
    /// </summary>
    private static Task<ControlResponse> SetGain(string componentName, string controlname, double value, double ramp)
    {
        Connection.CommunicationObject com = new Connection.CommunicationObject(Core);
        if (ComponentNames.ContainsKey(componentName.ToLower()))
        {
            componentName = ComponentNames[componentName.ToLower()];
        }
            
        // Runs on the thread pool; the task completes with whatever SetResponse returns.
        return Task.Run(async () => await com.SetResponse(componentName, controlname, value, ramp));
    }
    
    /// <summary>
    /// Sends a float percent with ramp to the named control, resolving the component name like
    /// SetGain.
    /// </summary>
    private static Task<ControlResponse> SetGainPercent(string componentName, string controlname, float percent, double ramp)
    {
        Connection.CommunicationObject com = new Connection.CommunicationObject(Core);
        if (ComponentNames.ContainsKey(componentName.ToLower()))
        {
            componentName = ComponentNames[componentName.ToLower()];
        }
        
        return Task.Run(async () => await com.SetResponse(componentName, controlname, percent, ramp));
    }
	    
    private static Task<ControlResponse> GetGain(string componentName, string controlname)
    {
        Connection.CommunicationObject com = new Connection.CommunicationObject(Core);
        if (ComponentNames.ContainsKey(componentName.ToLower()))
        {
            componentName = ComponentNames[componentName.ToLower()];
        }
            
        return Task.Run(async () => await com.GetResponse(componentName, controlname));
    }
    
    /// <summary>
    /// Builds the control name as type, number and "gain", which is the pattern used by the input
    /// and output wrappers.
    /// </summary>
    private static Task<ControlResponse> SetGain(string componentName, int number, string type, double value, double ramp)
    {
        Connection.CommunicationObject com = new Connection.CommunicationObject(Core);
        if (ComponentNames.ContainsKey(componentName.ToLower()))
        {
            componentName = ComponentNames[componentName.ToLower()];
        }
            
        return Task.Run(async () => await com.SetResponse(componentName, $"{type}.{number}.gain", value, ramp));
    }
    
    /// <summary>
    /// Uses the same type and number naming as the numbered SetGain but sends a float percent.
    /// </summary>
    private static Task<ControlResponse> SetGainPercent(string componentName, int number, string type, float percent, double ramp)
    {
        Connection.CommunicationObject com = new Connection.CommunicationObject(Core);
        if (ComponentNames.ContainsKey(componentName.ToLower()))
        {
            componentName = ComponentNames[componentName.ToLower()];
        }
        
        return Task.Run(async () => await com.SetResponse(componentName, $"{type}.{number}.gain", percent, ramp));
    }
    
    /// <summary>
    /// Reads the type and number gain control, for example "output.1.gain".
    /// </summary>
    private static Task<ControlResponse> GetGain(string componentName, int number, string type)
    {
        Connection.CommunicationObject com = new Connection.CommunicationObject(Core);
        if (ComponentNames.ContainsKey(componentName.ToLower()))
        {
            componentName = ComponentNames[componentName.ToLower()];
        }
            
        return Task.Run(async () => await com.GetResponse(componentName, $"{type}.{number}.gain"));
    }
    
    
    
    /// <summary>
    /// Writes state to the type and number mute control, for example "output.1.mute".
    /// </summary>
    private static Task<ControlResponse> SetMute(string componentName, int number, string type, bool state)
    {
        Connection.CommunicationObject com = new Connection.CommunicationObject(Core);
        if (ComponentNames.ContainsKey(componentName.ToLower()))
        {
            componentName = ComponentNames[componentName.ToLower()];
        }
        
        return Task.Run(async () => await com.SetResponse(componentName, $"{type}.{number}.mute", state));
    }
    
    private static Task<ControlResponse> GetMute(string componentName, int number, string type)
    {
        // Resolves the name in the same way as the other helpers before reading the mute control.
        var com = new Connection.CommunicationObject(Core);
        if (ComponentNames.ContainsKey(componentName.ToLower()))
        {
            componentName = ComponentNames[componentName.ToLower()];
        }
        
        return Task.Run(async () => await com.GetResponse(componentName, $"{type}.{number}.mute"));
    }
}
