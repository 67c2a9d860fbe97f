namespace WelteMex.JRPC
{
    /// <summary>
    /// Returns error conditions if any for JRPC commands sent. 
    /// </summary>
    public class JrpcError
    {
        /// <summary>
        /// JRPC Error code. 
        /// </summary>
        public int Code { get; set; }
        /// <summary>
        /// Plain Text description of the error.
        /// </summary>
        public string Message { get; set; }
    }
}
