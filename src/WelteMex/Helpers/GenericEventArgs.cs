using System;

namespace WelteMex.Helpers
{
    /// <summary>
    /// Carries plain values. TaldezaController reads DValue as the connection state, where nonzero
    /// means connected.
    /// </summary>
    public class GenericEventArgs : EventArgs
    {
        /// <summary>
        /// Leaves every value at zero or null, so DValue reads as disconnected.
        /// </summary>
        public GenericEventArgs(){}
        public GenericEventArgs(ushort msgType, ushort index, string stringValue, ushort analogValue, ushort digitalValue)
        {
            MsgType = msgType;
            Index = index;

            SValue = stringValue;

            AValue = analogValue;
            DValue = digitalValue;
        }

        /// <summary>
        /// Command Type of the event
        /// </summary>
        public ushort MsgType { get; private set; }
        /// <summary>
        /// Related Index (Line Number, Dsr, etc)
        /// </summary>
        public ushort Index { get; private set; }
        /// <summary>
        /// String Value of Event
        /// </summary>
        public string SValue { get; set; }
        /// <summary>
        /// Analog Value
        /// </summary>
        public ushort AValue { get; private set; }
        /// <summary>
        /// Digital Value
        /// </summary>
        public ushort DValue { get; set; }
    }
}
