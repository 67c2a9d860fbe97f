using System.Collections.Generic;
using System.Linq;

namespace WelteMex.ChangeGroup
{
    /// <summary>
    /// This is a change group manager to help assist with create, deletion and updating of ChangeGroups
    /// Only one change group should be used at a time 
    /// </summary>
    internal static class ChangeGroupManager
    {
        /// <summary>
        /// ChangeGroups is always null at this point unless assigned through the public setter
        /// first.
        /// </summary>
        static ChangeGroupManager()
        {
            if (ChangeGroups == null) ChangeGroups = new Dictionary<string, ChangeGroupControl>();
        }

        /// <summary>
        /// A list of active change groups
        /// Can be used to call and access from other areas
        /// <see cref="CreateChangeGroup"/>
        /// <see cref="RemoveChangeGroup"/>
        /// </summary>
        public static Dictionary<string, ChangeGroupControl> ChangeGroups { get; set; }
        
        /// <summary>
        /// Core class to access core functionality 
        /// </summary>
        internal static TaldezaController? Core { get; set; }
        
        /// <summary>
        /// Create a change group
        /// Will only create a single change group
        /// Use the changegroup commands to add in named controls and component controls
        /// <see cref="ChangeGroupControl"/> 
        /// Only one change group should be used at a time
        /// </summary>
        /// <returns></returns>
        public static ChangeGroupControl CreateChangeGroup()
        {
            // Only one group ever exists. Once one is created, every caller receives that same
            // instance.
            if (ChangeGroups.Any())
            {
                return ChangeGroups.First().Value;
            }
            // Core must already be set, because the constructor subscribes to its CoreEvent.
            var cg = new ChangeGroupControl(Core);
            ChangeGroups.Add(cg.Id, cg);
            return cg;
        }
        
        /// <summary>
        /// Used to remove a change group from the manager
        /// </summary>
        public static void RemoveChangeGroup(string id)
        {
            if (ChangeGroups == null)
            {
                return;
            }
            // An unknown id throws KeyNotFoundException. Destroy is not awaited before the entry
            // is removed.
            ChangeGroups[id].Destroy();
            ChangeGroups.Remove(id);
        }
    }
}
