using System;
using WelteMex.Models;

namespace WelteMex.Interfaces
{
    /// <summary>
    /// Basic event aggregator to help assist with COM object usefulness in VBScript, Crestron and AMX applications
    /// </summary>
    public interface IEventAggregator
    {
        /// <summary>
        /// Publish data to connection objects
        /// </summary>
        /// <param name="message">Generic message holder to send data</param>
        void Publish<TMessage>(TMessage message) where TMessage : IInterConnectionMessage;
        /// <summary>
        /// Subscribe to events handed through the event aggregator
        /// </summary>
        /// <param name="handler">Action to assist with a handler</param>
        void Subscribe<TMessage>(Action<TMessage> handler) where TMessage : IInterConnectionMessage;
        /// <summary>
        /// Unsubscribe to events handed through the event aggregator
        /// </summary>
        /// <param name="handler">Action to assist with a handler to unsubscribe to</param>
        void Unsubscribe<TMessage>(Action<TMessage> handler) where TMessage : IInterConnectionMessage;
    }
}
