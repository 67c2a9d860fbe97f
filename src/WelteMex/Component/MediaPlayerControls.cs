/*
 * Drives a media player component: it lists files, reads and sets the current file, starts and
 * stops playback, and reads playing state, progress and remaining time. Every call lowercases the
 * caller's name, maps it through ComponentNames when a matching key exists, and sends a request
 * through a CommunicationObject built from Core. Reads and writes return tasks that complete with
 * the controller's response. Subscriptions go to this class's own change group. Its responses are
 * raised again through DataChanged with a null sender.
 */
using WelteMex.ChangeGroup;
using WelteMex.Connection;
using WelteMex.Events;
using Serilog;

namespace WelteMex.Component;

public static class MediaPlayerControls
{
    public static event EventHandler<ChangeGroupChange>? DataChanged;
    
    private static readonly ILogger _logger;

    /// <summary>
    /// Runs before any static member is touched, so the change group and its handler are in place
    /// before SubscribeToChanges adds anything.
    /// </summary>
    static MediaPlayerControls()
    {
        _logger = Log.ForContext(typeof(MediaPlayerControls));
        
        ComponentNames ??= new Dictionary<string, string>();
        ChangeGroup ??= ChangeGroupManager.CreateChangeGroup();
        ChangeGroup.ChangeGroupResponse += ChangeGroupOnChangeGroupResponse;
    }

    private static ChangeGroupControl ChangeGroup { get; set; }

    /// <summary>
    /// The controller passed to every CommunicationObject here; the setter is internal, so it can
    /// only be assigned from within this assembly.
    /// </summary>
    internal static TaldezaController Core { get; set; }
        
    /// <summary>
    /// Keys must be lowercase to be found, because every lookup lowercases the caller's name first.
    /// </summary>
    public static Dictionary<string, string> ComponentNames { get; private set; }
    
    /// <summary>
    /// Asks the component for its "all.files" control; the file list comes back inside the
    /// ControlResponse.
    /// </summary>
    public static Task<ControlResponse> GetAllFiles(string componentName)
    {
        Connection.CommunicationObject com = new Connection.CommunicationObject(Core);
        // When the lowercased name is not a key, the caller's string is sent to the controller as
        // is.
        if (ComponentNames.ContainsKey(componentName.ToLower()))
        {
            componentName = ComponentNames[componentName.ToLower()];
        }
            
        return Task.Run(async () => await com.GetResponse(componentName, "all.files"));
    }
    
    /// <summary>
    /// Reads the "filename" control, which SetCurrentPlayingFile also writes.
    /// </summary>
    public static Task<ControlResponse> GetCurrentPlayingFile(string componentName)
    {
        Connection.CommunicationObject com = new Connection.CommunicationObject(Core);
        if (ComponentNames.ContainsKey(componentName.ToLower()))
        {
            componentName = ComponentNames[componentName.ToLower()];
        }
            
        return Task.Run(async () => await com.GetResponse(componentName, "filename"));
    }
    
    public static Task<ControlResponse> SetCurrentPlayingFile(string componentName, string filename)
    {
        Connection.CommunicationObject com = new Connection.CommunicationObject(Core);
        if (ComponentNames.ContainsKey(componentName.ToLower()))
        {
            componentName = ComponentNames[componentName.ToLower()];
        }

        // Only the part after the last '/' is sent, so "music/intro.wav" becomes "intro.wav". A
        // name ending in '/' sends an empty string. Backslashes are not treated as separators.
        if (filename.Contains('/'))
        {
            return Task.Run(async () => await com.SetResponse(componentName, "filename", filename.Split('/').Last()));
        }

        return Task.Run(async () => await com.SetResponse(componentName, "filename", filename));

    }
    
    /// <summary>
    /// Playback is started by writing true to the "play" control; no file is chosen here.
    /// </summary>
    public static Task<ControlResponse> Play(string componentName)
    {
        Connection.CommunicationObject com = new Connection.CommunicationObject(Core);
        if (ComponentNames.ContainsKey(componentName.ToLower()))
        {
            componentName = ComponentNames[componentName.ToLower()];
        }
            
        return Task.Run(async () => await com.SetResponse(componentName, "play", true));
    }
    
    /// <summary>
    /// Playback is stopped by writing true to a separate "stop" control, not by writing false to
    /// "play".
    /// </summary>
    public static Task<ControlResponse> Stop(string componentName)
    {
        Connection.CommunicationObject com = new Connection.CommunicationObject(Core);
        if (ComponentNames.ContainsKey(componentName.ToLower()))
        {
            componentName = ComponentNames[componentName.ToLower()];
        }
            
        return Task.Run(async () => await com.SetResponse(componentName, "stop", true));
    }
    
    /// <summary>
    /// Reads the "playing" control, which is also the only control SubscribeToChanges watches.
    /// </summary>
    public static Task<ControlResponse> GetPlayStatus(string componentName)
    {
        Connection.CommunicationObject com = new Connection.CommunicationObject(Core);
        if (ComponentNames.ContainsKey(componentName.ToLower()))
        {
            componentName = ComponentNames[componentName.ToLower()];
        }
            
        return Task.Run(async () => await com.GetResponse(componentName, "playing"));
    }
    
    /// <summary>
    /// Reads the "progress" control; the value comes back in the ControlResponse.
    /// </summary>
    public static Task<ControlResponse> GetProgress(string componentName)
    {
        Connection.CommunicationObject com = new Connection.CommunicationObject(Core);
        if (ComponentNames.ContainsKey(componentName.ToLower()))
        {
            componentName = ComponentNames[componentName.ToLower()];
        }
            
        return Task.Run(async () => await com.GetResponse(componentName, "progress"));
    }
    
    /// <summary>
    /// Reads the "remaining" control in the same way as GetProgress.
    /// </summary>
    public static Task<ControlResponse> GetRemaining(string componentName)
    {
        Connection.CommunicationObject com = new Connection.CommunicationObject(Core);
        if (ComponentNames.ContainsKey(componentName.ToLower()))
        {
            componentName = ComponentNames[componentName.ToLower()];
        }
            
        return Task.Run(async () => await com.GetResponse(componentName, "remaining"));
    }


    public static void SubscribeToChanges(string componentName)
    {
        // An unregistered name is logged and nothing is subscribed; the other methods would
        // instead send such a name unchanged.
        if (!ComponentNames.ContainsKey(componentName.ToLower()))
        {
            _logger.Error("Unable to subscribe to Gain Changes {Name}, no component found with this name", componentName);
            return;
        }

        var controlsList = new List<ChangeGroupControlsName>();

        // "playing" is the only control this subscription watches.
        ChangeGroupControlsName playing = new ChangeGroupControlsName()
        {
            Name = "playing"
        };
        controlsList.Add(playing);
        
        ChangeGroup.AddComponentGroup(ComponentNames[componentName.ToLower()], controlsList);

        ChangeGroup.AutoPoll(2);
    }

    private static void ChangeGroupOnChangeGroupResponse(object? sender, ChangeGroupChange e)
    {
        // Passes each change-group response on as it arrived, with a null sender because the class
        // is static.
        DataChanged?.Invoke(null, e);
    }
}
