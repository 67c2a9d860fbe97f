/*
 * Holds error codes in one enum, the negative ones following the JSON-RPC reserved codes and the
 * positive ones application-specific.
 */
namespace BriveMex
{
    public enum ErrorCodes
    {
        ParseError = -32700,
        InvalidRequest = -32600,
        MethodNotFound = -32601,
        InvalidParams = -32602,
        ServerError = -32603
        , InvalidPageId = 0x0002,
        BadPageRequest = 0x0003,
        MissingFile = 0x0004,
        ChangeGroupsExhausted = 0x0005,
        UnknownChangeGroup = 0x0006,
        UnknownComponentName = 0x0007,
        UnknownControl = 0x0008,
        IllegalMixerChannelIndex = 0x0009,
        LogonRequired = 0x000a,
    }

}
