using WelteMex.Models;

namespace WelteMex.Interfaces
{
    /// <summary>
    /// Generic interface for a base object that all inter connection messages can inherit from
    /// </summary>
    public interface IInterConnectionMessage
    {
        /// <summary>
        /// Contains the SendDataMessage with all relative supporting data
        /// </summary>
        SendDataMessage Command { get; set; }
    }
}
