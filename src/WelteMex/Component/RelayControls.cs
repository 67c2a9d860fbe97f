using System.Threading.Tasks;
using Newtonsoft.Json;
using WelteMex.ChangeGroup;
using WelteMex.Connection;
using WelteMex.Events;
using Serilog;


namespace WelteMex.Component
{
    public static class RelayControls
    {
        #region Properties

        internal static TaldezaController Core { get; set; }
        static readonly ILogger _logger = Log.ForContext(typeof(RelayControls));
        public static Dictionary<string, string> ComponentNames { get; private set; } = new();

        private static ChangeGroupControl ChangeGroup { get; set; }

        /// <summary>
        /// Returns the Changed component control and value from the change group poll
        /// </summary>
        public static event EventHandler<ChangeGroupChange> DataChanged = delegate { };

        #endregion
        #region Methods

        /// <summary>
        /// The null checks are redundant after the initializers, but they are harmless. The handler
        /// is attached once per process.
        /// </summary>
        static RelayControls()
        {
            if (ComponentNames == null)
                ComponentNames = new Dictionary<string, string>();
            if (ChangeGroup == null)
                ChangeGroup = ChangeGroupManager.CreateChangeGroup();
            ChangeGroup.ChangeGroupResponse += ChangeGroupOnChangeGroupResponse;
        }
        
        /// <summary>
        /// Function used To set the state On named component relay
        /// </summary>
        /// <param name="componentName"></param>
        /// <param name="value">state for setting on the  named component relay</param>
        /// <param name="output">the number of the Relay to set the value on</param>
        /// <returns></returns>
        public static Task<ControlResponse> SetRelay(string componentName, bool value, int output)
        {
            var com = new CommunicationObject(Core);
            if (ComponentNames.ContainsKey(componentName.ToLower()))
                componentName = ComponentNames[componentName.ToLower()];
            // For example, output 2 addresses the control "relay.2" on the mapped component.
            return Task.Run(async () => await com.SetResponse(componentName, $"relay.{output}", value));
        }

        /// <summary>
        /// Function used To get the state On named component relay
        /// </summary>
        /// <param name="componentName"></param>
        /// <param name="output">the number of the Relay to get the value from</param>
        /// <returns></returns>
        public static Task<ControlResponse> GetRelay(string componentName, int output)
        {
            var com = new CommunicationObject(Core);
            if (ComponentNames.ContainsKey(componentName.ToLower()))
                componentName = ComponentNames[componentName.ToLower()];
            return Task.Run(async () => await com.GetResponse(componentName, $"relay.{output}"));
        }

        /// <summary>
        /// Subscribes to the change group of the relay state for a named component
        /// </summary>
        /// <param name="componentName"></param>
        public static void SubscribeToChanges(string componentName, double output)
        {
            // Only registered aliases can subscribe, so an unknown name is logged and ignored
            // rather than throwing.
            if (!ComponentNames.ContainsKey(componentName.ToLower()))
            {
                _logger.Error("Unable to subscribe to Relay Changes {Name}, no component found with this name",
                    componentName);
                return;
            }

            // The output is a double here but an int in SetRelay and GetRelay. Whole numbers
            // format the same way, but a fractional value would produce a control name that does
            // not exist.
            var controls = new List<ChangeGroupControlsName>
            {
                new ChangeGroupControlsName
                {
                    Name = $"relay.{output}"
                },
            };
            ChangeGroup.AddComponentGroup(ComponentNames[componentName.ToLower()], controls);
            // Every subscription restarts auto polling at 2 seconds.
            ChangeGroup.AutoPoll(2);

        }
        
        #endregion

        #region EventHandlers
        private static void ChangeGroupOnChangeGroupResponse(object sender, ChangeGroupChange e)
        {
            DataChanged?.Invoke(null, e);
        }
        #endregion
    }
}
