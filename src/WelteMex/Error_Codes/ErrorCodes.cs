namespace WelteMex.Error_Codes
{
    /// <summary>
    /// Negative values are the standard JSON-RPC 2.0 error codes. The positive values are errors
    /// specific to the core's protocol and do not overlap with them.
    /// </summary>
    public enum ErrorCodes
    {
        /// <summary>
        ///Indicates invalid JSON was received by the server.
        /// </summary>
        ParseError = -32700,
        /// <summary>
        ///The JSON sent is not a valid Request object.
        /// </summary>
        InvalidRequest = -32600,
        /// <summary>
        ///The method does not exist / is not available.
        /// </summary>
        MethodNotFound  = -32601,
        /// <summary>
        ///Invalid method parameter(s).
        /// </summary>
        InvalidParams = -32602,
        /// <summary>
        ///Internal JSON-RPC error.
        /// </summary>
        ServerError = -32603,
        /// <summary>
        ///PageId does not match current HID
        /// </summary>
        InvalidPageId = 2,
        /// <summary>
        ///Page request has out-of-range values
        /// </summary>
        BadPageRequest = 3,
        /// <summary>
        ///Snapshot file is unexpectedly missing
        /// </summary>
        MissingFile = 4,
        /// <summary>
        ///Too many change groups currently active
        /// </summary>
        ChangeGroupsExhausted = 5,
        /// <summary>
        ///Unknown change group id specified
        /// </summary>
        UnknownChangeGroup = 6,
        /// <summary>
        ///Unknown component name specified
        /// </summary>
        UnknownComponentName = 7,
        /// <summary>
        ///Unknown control name specified
        /// </summary>
        UnknownControl = 8,
        /// <summary>
        ///Invalid Mixer Channel Parameter
        /// </summary>
        IllegalMixerChannelIndex = 9,
        /// <summary>
        ///Login is required, see StatusGet for current login status
        /// </summary>
        LogonRequired = 10,
    }
}
