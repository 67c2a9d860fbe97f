/*
 * Sends mixer commands for the component named by the inherited ComponentName, one JSON-RPC
 * request per call. Every method builds a fresh GUID id and wraps its arguments with the method
 * name in a request string. It hands that string to TcpConnection with no reply handler, so
 * nothing here confirms the change or updates local state. The constructor only records the input
 * and output limits on the inherited MaxInputs and MaxOutputs, and no method here checks arguments
 * against them. Inputs, outputs and cues travel as strings, passed exactly as the caller wrote
 * them.
 */
using WelteMex.Component;
using WelteMex.Connection;
using BriveMex.JRPC;

namespace BriveMex.Mixer
{
    public class MixerBase: MixerComponent 
    {
        public MixerBase(double maxInputs, double maxOutputs)
        {
            this.MaxInputs = maxInputs;
            this.MaxOutputs = maxOutputs;
        }


        /// <summary>
        /// The value is sent as Value and seconds as Ramp. Both are ints, so a fractional ramp time
        /// cannot be expressed through this method.
        /// </summary>
        public void SetCrossPointGain(string input, string output, int value, int seconds)   
        {
            var id = JrpcHelpers.NewId();
            TcpConnection.SendData(id, null, JrpcHelpers.GetRequestString(id, "Mixer.SetCrossPointGain",
                    new { Name= this.ComponentName, Input = input, Output = output, Value = value, Ramp = seconds}));
        }

        /// <summary>
        /// Same payload shape as SetCrossPointGain, sent under Mixer.SetCrossPointDelay, with value
        /// and ramp passed unconverted.
        /// </summary>
        public void SetCrossPointDelay(string input, string output, int value, int seconds)
        {
            var id = JrpcHelpers.NewId();
            TcpConnection.SendData(id, null, JrpcHelpers.GetRequestString(id, "Mixer.SetCrossPointDelay",
                   new { Name = this.ComponentName, Input = input, Output = output, Value = value, Ramp = seconds }));
        }

        /// <summary>
        /// Mute and solo take a bool value and carry no Ramp field.
        /// </summary>
        public void SetCrossPointMute(string input, string output, bool value) 
        {
            var id = JrpcHelpers.NewId();
            TcpConnection.SendData(id, null, JrpcHelpers.GetRequestString(id, "Mixer.SetCrossPointMute",
                    new { Name = this.ComponentName, Input = input, Output = output, Value = value}));
        }

        public void SetCrossPointSolo(string input, string output, bool value)
        {
            var id = JrpcHelpers.NewId();
            TcpConnection.SendData(id, null, JrpcHelpers.GetRequestString(id, "Mixer.SetCrossPointSolo",
                    new { Name = this.ComponentName, Input = input, Output = output, Value = value }));
        }


        /// <summary>
        /// Input-only methods drop the Output key, leaving Name, Input, Value and, for gain, Ramp.
        /// </summary>
        public void SetInputGain(string input, int value, int seconds)
        {
            var id = JrpcHelpers.NewId();
            TcpConnection.SendData(id, null, JrpcHelpers.GetRequestString(id, "Mixer.SetInputGain",
                    new { Name = this.ComponentName, Input = input, Value = value, Ramp = seconds }));
        }
        public void SetInputMute(string input, bool value)
        {
            var id = JrpcHelpers.NewId();
            TcpConnection.SendData(id, null, JrpcHelpers.GetRequestString(id, "Mixer.SetInputMute",
                    new { Name = this.ComponentName, Input = input, Value = value }));
        }
        public void SetInputSolo(string input, bool value)
        {
            var id = JrpcHelpers.NewId();
            TcpConnection.SendData(id, null, JrpcHelpers.GetRequestString(id, "Mixer.SetInputSolo",
                    new { Name = this.ComponentName, Input = input, Value = value }));
        }

        public void SetOutputGain(string output, int value, int seconds)
        {
            var id = JrpcHelpers.NewId();
            TcpConnection.SendData(id, null, JrpcHelpers.GetRequestString(id, "Mixer.SetOutputGain",
                    new { Name = this.ComponentName, Output = output, Value = value, Ramp = seconds }));
        }

        public void SetOutputMute(string output, bool value)
        {
            var id = JrpcHelpers.NewId();
            TcpConnection.SendData(id, null, JrpcHelpers.GetRequestString(id, "Mixer.SetOutputMute",
                    new { Name = this.ComponentName, Output = output, Value = value }));
        }

        /// <summary>
        /// Cue methods send the cue selection under the plural key Cues.
        /// </summary>
        public void SetCueMute(string cues, bool value)
        {
            var id = JrpcHelpers.NewId();
            TcpConnection.SendData(id, null, JrpcHelpers.GetRequestString(id, "Mixer.SetCueMute",
                    new { Name = this.ComponentName, Cues = cues, Value = value }));
        }

        public void SetCueGain(string cues, int value, int seconds)
        {
            var id = JrpcHelpers.NewId();
            TcpConnection.SendData(id, null, JrpcHelpers.GetRequestString(id, "Mixer.SetCueGain",
                  new { Name = this.ComponentName, Cues = cues, Value = value, Ramp = seconds }));
        }

        /// <summary>
        /// Pairs one cue with an inputs string, sent under Cue and Inputs.
        /// </summary>
        public void SetInputCueEnable(string cue, string inputs, bool value)
        {
            var id = JrpcHelpers.NewId();
            TcpConnection.SendData(id, null, JrpcHelpers.GetRequestString(id, "Mixer.SetInputCueEnable",
                    new { Name = this.ComponentName, Cue = cue, Inputs = inputs, Value = value }));
        }

        /// <summary>
        /// The cues argument goes out under the singular key Cue, the same key SetInputCueEnable
        /// uses.
        /// </summary>
        public void SetInputCueAfl(string cues, string inputs, bool value)
        {
            var id = JrpcHelpers.NewId();
            TcpConnection.SendData(id, null, JrpcHelpers.GetRequestString(id, "Mixer.SetInputCueAfl",
                   new { Name = this.ComponentName, Cue = cues, Inputs = inputs, Value = value }));
        }
    }
}
