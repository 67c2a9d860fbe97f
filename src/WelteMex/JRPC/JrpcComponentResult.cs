using System.Collections.Generic;

namespace WelteMex.JRPC
{
    /// <summary>
    /// The JRPC Component Result from JRPC Payload Result Called with Component.GetComponent
    /// </summary>
    public class JrpcComponentResult
    {
        /// <summary>
        /// The Formal Name of the added component.
        /// </summary>
        public string Name { get; set; }
        
        /// <summary>
        /// A List of controls matching the component.
        /// </summary>
        public List<JrpcControl> Controls { get; set; }
    }
}
