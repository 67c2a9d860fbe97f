/*
 * Wraps a SendDataMessage so it can be published through the event aggregator.
 */
namespace WelteMex.Models;
public class InterCoreCommunication : Interfaces.IInterConnectionMessage
{
    public InterCoreCommunication(SendDataMessage message)
    {
        Command = message;
    }

    public SendDataMessage Command { get; set; }
}
