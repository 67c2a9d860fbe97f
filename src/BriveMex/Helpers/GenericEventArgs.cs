/*
 * Event arguments bundling a message type, an index, and string, analog and digital values. The
 * parameterless form leaves all of them at their defaults, and only SValue and DValue can be set
 * afterwards.
 */
using System;

namespace BriveMex.Helpers
{
    public class GenericEventArgs : EventArgs
    {
        public GenericEventArgs()
        {
        }

        public GenericEventArgs(ushort msgType, ushort index, string stringValue, ushort analogValue,
            ushort digitalValue)
        {
            MsgType = msgType;
            Index = index;
            SValue = stringValue;
            AValue = analogValue;
            DValue = digitalValue;
        }

        public ushort MsgType { get; private set; }
        public ushort Index { get; private set; }
        public string SValue { get; set; }
        public ushort AValue { get;  private set; }
        public ushort DValue { get; set; }
    }
}
