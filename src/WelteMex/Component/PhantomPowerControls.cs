/*
 * Sends set and get commands for one channel's phantom power control on a named component, and
 * forwards change-group updates through DataChanged. A caller's name is lowercased and looked up
 * in ComponentNames. If it matches, the mapped name is sent to the core; if not, set and get send
 * the name unchanged. ComponentIsFlex, keyed by the same lowercased name, decides whether the
 * control name ends in ".stagger". Core must be assigned before SetState or GetState, because each
 * builds a CommunicationObject from it.
 */
using System.Threading.Tasks;
using Newtonsoft.Json;
using WelteMex.ChangeGroup;
using WelteMex.Connection;
using WelteMex.Events;
using Serilog;


namespace WelteMex.Component
{
    public static class PhantomPowerControls
    {
        #region Properties
        
        internal static TaldezaController Core { get; set; }
        static readonly ILogger _logger = Log.ForContext(typeof(PhantomPowerControls));
        public static Dictionary<string, string> ComponentNames { get; private set; } = new ();
        
        /// <summary>
        /// Every method indexes this directly, so a name missing here throws KeyNotFoundException.
        /// For SubscribeToChanges this only happens after the ComponentNames check passes.
        /// </summary>
        public static Dictionary<string, bool> ComponentIsFlex { get; set; } = new();

        private static ChangeGroupControl ChangeGroup { get; set; }

        /// <summary>
        /// Returns the Changed component control and value from the change group poll
        /// </summary>
        public static event EventHandler<ChangeGroupChange> DataChanged = delegate { };

        #endregion
        
        #region Methods

        /// <summary>
        /// Runs before first use of the class and hooks the change group's responses to
        /// DataChanged.
        /// </summary>
        static PhantomPowerControls()
        {
            ChangeGroup = ChangeGroupManager.CreateChangeGroup();
            ChangeGroup.ChangeGroupResponse += ChangeGroupOnChangeGroupResponse;
        }
        

        public static Task<ControlResponse> SetState(string componentName, double output, bool value)
        {
            // The flex lookup uses the caller's name before it is mapped. For output 2 on a flex
            // component the control is "channel.2.phantom.power.stagger"; otherwise it is
            // "channel.2.phantom.power".
            var isFlex = ComponentIsFlex[componentName.ToLower()];
            var com = new CommunicationObject(Core);
            if (ComponentNames.ContainsKey(componentName.ToLower()))
                componentName = ComponentNames[componentName.ToLower()];
            return Task.Run(async () => await com.SetResponse(componentName, 
                $"channel.{output}.phantom.power{(isFlex ? ".stagger" : string.Empty)}", value));
        }
        
        public static Task<ControlResponse> GetState(string componentName, double output)
        {
            var isFlex = ComponentIsFlex[componentName.ToLower()];
            var com = new CommunicationObject(Core);
            if (ComponentNames.ContainsKey(componentName.ToLower()))
                componentName = ComponentNames[componentName.ToLower()];
            return Task.Run(async () => await com.GetResponse(componentName, 
                $"channel.{output}.phantom.power{(isFlex ? ".stagger" : string.Empty)}"));
        }
        
        /// <summary>
        /// Subscribes to the change group of the state of the phantom power for the named component
        /// </summary>
        /// <param name="componentName"></param>
        public static void SubscribeToChanges(string componentName, double output)
        {
            // Unlike set and get, subscribing needs a registered name; otherwise it logs an error
            // and adds nothing.
            if (!ComponentNames.ContainsKey(componentName.ToLower())) {
                _logger.Error("Unable to subscribe to Phantom Power Changes {Name}, no component found with this name",
                    componentName);
                return;
            }
            var isFlex = ComponentIsFlex[componentName.ToLower()];
            var controls = new List<ChangeGroupControlsName>
            {
                new ChangeGroupControlsName
                {
                    Name = $"channel.{output}.phantom.power{(isFlex ? ".stagger" : string.Empty)}",
                }
                
            };
            // Registers the control under the mapped core name, then calls AutoPoll(2) on every
            // subscription.
            ChangeGroup.AddComponentGroup(ComponentNames[componentName.ToLower()], controls);
            ChangeGroup.AutoPoll(2);
        }
        
        #endregion
        
        #region EventHandlers
        private static void ChangeGroupOnChangeGroupResponse(object sender, ChangeGroupChange e)
        {
            // The sender is null because the class is static.
            DataChanged?.Invoke(null, e);
        }
        #endregion
    }
}
