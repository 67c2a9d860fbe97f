namespace WelteMex.JRPC
{
    /// <summary>
    /// A JRPC Payload sent back from the Core's default named controls with a list of named controls
    /// </summary>
    /// <typeparam name="T">The Class to deserialize to.</typeparam>
    public class JrpcControlResponse<T>
    {
        /// <summary>
        /// JRPC Version
        /// </summary>
        public string jsonrpc { get; set; }
        /// <summary>
        /// The JRPC result containing a list of components
        /// </summary>
        public T Result { get; set; }
        /// <summary>
        /// JRPC Error if there is one
        /// </summary>
        public JrpcError Error { get; set; }
        /// <summary>
        /// The returned id to match with the corresponding Base id.
        /// </summary>
        public string Id { get; set; }
    }
}
