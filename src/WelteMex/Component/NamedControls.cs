using System.Threading.Tasks;
using Newtonsoft.Json;
using WelteMex.ChangeGroup;
using WelteMex.Connection;
using WelteMex.Events;
using Serilog;


namespace WelteMex.Component
{
    /// <summary>
    /// Named control functionality for the component class.
    /// </summary>
    public static class NamedControls
    {
        #region Events

        /// <summary>
        /// Returns the Changed component control and value from the change group poll
        /// </summary>
        public static event EventHandler<ChangeGroupChange> DataChanged = delegate { };
        
        

        #endregion
        
        #region Properties
        
        /// <summary>
        /// Reference to the QSys Core Processor
        /// </summary>
        internal static TaldezaController Core { get; set; }
        /// <summary>
        /// Maps a lowercased alias to the processor's own component name. Lookups lowercase the
        /// caller's name first, so keys must be added in lowercase or they are never matched.
        /// </summary>
        public static Dictionary<string, string> ComponentNames { get; private set; } = new ();

        private static ChangeGroupControl ChangeGroup { get; set; }

        private static readonly ILogger Logger = Log.ForContext(typeof(NamedControls));


        
        #endregion
        
        #region Methods

        /// <summary>
        /// The null checks never trigger, because the property initializer has already created the
        /// dictionary before this body runs. The change group is the one all the control classes share,
        /// so its handler also sees changes from their subscriptions.
        /// </summary>
        static NamedControls()
        {
            if (ComponentNames == null)
                ComponentNames = new Dictionary<string, string>();
            if (ChangeGroup == null)
                ChangeGroup = ChangeGroupManager.CreateChangeGroup();
            ChangeGroup.ChangeGroupResponse += ChangeGroupOnChangeGroupResponse;
        }

        /// <summary>
        /// Sends a set command to the specified component for an analog Control with a set ramp
        /// </summary>
        /// <param name="value">Analog value to set for the named component analog control</param>
        /// <param name="ramp">The length of time that the value change will make</param>
        /// <returns></returns>
        public static Task<ControlResponse> SetAnalog(string componentName, double value, double ramp)
        {
            // A name missing from the alias map is sent unchanged, so callers may pass either an
            // alias or the real name.
            var com = new CommunicationObject(Core);
            if (ComponentNames.ContainsKey(componentName.ToLower()))
                componentName = ComponentNames[componentName.ToLower()];
            // The component argument is empty, so the name is sent as a top-level named control
            // rather than as a control inside a component.
            return Task.Run(async () => await com.SetResponse("", componentName, value, ramp));
        }
        
        /// <summary>
        /// Sends a set command to the specified component for an analog Control with a set ramp
        /// </summary>
        /// <param name="percent">Percent with a 1dB step value to set for the named component analog control </param>
        /// <param name="ramp">The length of time that the value change will make</param>
        /// <returns></returns>
        public static Task<ControlResponse> SetAnalogPercent(string componentName, float percent, double ramp)
        {
            var com = new CommunicationObject(Core);
            if (ComponentNames.ContainsKey(componentName.ToLower()))
                componentName = ComponentNames[componentName.ToLower()];
            // The percent goes through the same call as a raw value, and any conversion to a 1dB
            // step is left to SetResponse.
            return Task.Run(async () => await com.SetResponse("", componentName, percent, ramp));
        }

        public static Task<ControlResponse> SetBoolean(string componentName, bool value)
        {
            var com = new CommunicationObject(Core);
            if (ComponentNames.ContainsKey(componentName.ToLower()))
                componentName = ComponentNames[componentName.ToLower()];
            return Task.Run(async () => await com.SetResponse("", componentName, value));
        }
        
        public static Task<ControlResponse> SetString(string componentName, string value)
        {
            var com = new CommunicationObject(Core);
            if (ComponentNames.ContainsKey(componentName.ToLower()))
                componentName = ComponentNames[componentName.ToLower()];
            return Task.Run(async () => await com.SetResponse("", componentName, value));
        }
        
        /// <summary>
        /// Sends a get command for the specified named control
        /// </summary>
        /// <returns></returns>
        public static Task<ControlResponse> Get(string componentName)
        {
            var com = new CommunicationObject(Core);
            if (ComponentNames.ContainsKey(componentName.ToLower()))
                componentName = ComponentNames[componentName.ToLower()];
            // Get uses GetControlResponse, a different call from the GetResponse used for
            // component controls elsewhere.
            return Task.Run(async () => await com.GetControlResponse("", componentName));
        }
        
        /// <summary>
        /// Subscribes to the change group of the named control
        /// </summary>
        /// <param name="componentName"></param>
        public static void SubscribeToChanges(string componentName)
        {
            // The name is added unmapped, unlike the set and get calls, so it must already be the
            // processor's control name.
            ChangeGroup.AddControlsGroup(componentName);
            // Auto polling is restarted with a 2-second interval on every subscription.
            ChangeGroup.AutoPoll(2);
        }
        
        #endregion

        #region EventHandlers

        private static void ChangeGroupOnChangeGroupResponse(object sender, ChangeGroupChange e)
        {
            // Raised with a null sender because the class is static.
            DataChanged?.Invoke(null, e);
        }
        #endregion
    }
}
