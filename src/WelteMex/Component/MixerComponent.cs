/*
 * Models a mixer as named controls held in the inherited Controls (numbers) and ControlsStrings
 * (text) tables, keyed as input.N, output.N and input.N.output.M crosspoints. ConfigureControls
 * must run after MaxInputs and MaxOutputs are set and before any Status read, since it creates
 * every key those reads index. Each Get method only passes a control name to the base Get, while
 * the matching Status method reads the cached value back without sending a request. Status reads
 * check the index against the maxima and log and throw when it is too large; setters pass names
 * and values to the base Set unchecked, some after mapping a 0 to 100 percentage.
 */
using Microsoft.Extensions.Logging;
using System;
using BriveMex;
using BriveMex.Helpers;

namespace WelteMex.Component
{
    public class MixerComponent : ComponentBase
    {
        public MixerComponent() 
        {

        
        }
    
        /// <summary>
        /// Declared as double, so the int loop counters compare against it; a value of 2.5 gives
        /// two channels.
        /// </summary>
        public double MaxInputs { get; set; }
        public double MaxOutputs { get; set; }

        /// <summary>
        /// Adds for each output one text mute plus numeric gain and mute, and for each input the
        /// same plus one crosspoint gain per output; with 2 inputs and 3 outputs that is 16 numeric
        /// and 5 text entries.
        /// </summary>
        public void ConfigureControls()
        {
            for (int i = 1; i <= this.MaxOutputs; i++)
            {
                ControlsStrings.Add($"output.{i}.mute", "false");
                Controls.Add($"output.{i}.gain", 0);
                Controls.Add($"output.{i}.mute", 0);
            }

            for (int i = 1; i <= this.MaxInputs; i++)
            {
                ControlsStrings.Add($"input.{i}.mute", "false");
                Controls.Add($"input.{i}.gain", 0);
                Controls.Add($"input.{i}.mute", 0);

                for (int j = 1; j <= this.MaxOutputs; j++)
                {
                    Controls.Add($"input.{i}.output.{j}.gain", 0);
                }
            }
        }

        /// <summary>
        /// Only requests the value; GetInputGainStatus reads the cached number.
        /// </summary>
        public void GetInputGain(int input)
        {
            this.Get($"input.{input}.gain");
        }

        public double GetInputGainStatus(int input)
        {
            if (input <= this.MaxInputs)
            {
                return this.Controls[$"input.{input}.gain"];
            }
            else
            {
                TaldezaController.Log.LogError("Unable to get mixer input gain is greater then number of output defined in the controls: " + this.ComponentName);
                throw new Exception("Input/Outputs Do not match");
            }
        }

        public void GetInputMute(int input)
        {
            this.Get($"input.{input}.mute");
        }

        public bool GetInputMuteStatus(int input)
        {
            if (input <= this.MaxInputs)
            {
                // Mute is read from the text table; Convert.ToBoolean accepts "true" or "false" in
                // any case and throws FormatException on other text.
                return Convert.ToBoolean(this.ControlsStrings[$"input.{input}.mute"]);
            }
            else
            {
                TaldezaController.Log.LogError("Unable to get mixer input mute is greater then number of output defined in the controls: " + this.ComponentName);
                throw new Exception("Input/Outputs Do not match");
            }
        }

        /// <summary>
        /// Takes a full control name, so no range check applies; the key must exist in
        /// ControlsStrings.
        /// </summary>
        public bool GetControlMuteStatus(string control)
        {
            return Convert.ToBoolean(this.ControlsStrings[control]);
        }

        public double GetControlGainStatus(string control)
        {
            return this.Controls[control];
        }

        public int GetContrlGainScaledStatus(string control)
        {
            // Maps a gain in the -100 to 10 range onto 0 to 65535; a new scaler is built on every
            // call.
            AnalogScaler gainScaler = new AnalogScaler(outMin: 0, outMax: 65535, inMin: -100, inMax: 10);
            

            // Convert.ToInt32 rounds to the nearest integer, ties to even, before scaling: -6.5
            // becomes -6 and -7.5 becomes -8.
            return gainScaler.GetScale(Convert.ToInt32(this.Controls[control]));
        }

        public void GetInputOutputGain(int input, int output)
        {
            this.Get($"input.{input}.output.{output}.gain");
        }

        public double GetInputOutputGainStatus(int input, int output)
        {
            // Both indices are checked because the crosspoint key combines them.
            if (input <= this.MaxInputs && output <= this.MaxOutputs)
            {
                return this.Controls[$"input.{input}.output.{output}.gain"];
            }
            else
            {
                TaldezaController.Log.LogError("Unable to get mixer input output gain input or output is greater then number of output defined in the controls: " + this.ComponentName);
                throw new Exception("Input/Outputs Do not match");
            }
        }

        public void GetOutputGain(int output)
        {
            this.Get($"output.{output}.gain");
        }

        public double GetOutputGainStatus(int output)
        {
            if (output <= this.MaxOutputs)
            {
                return this.Controls[$"output.{output}.gain"];
            }
            else
            {
                TaldezaController.Log.LogError("Unable to get mixer output gain is greater then number of output defined in the controls: " + this.ComponentName);
                throw new Exception("Input/Outputs Do not match");
            }
        }

        public int GetOutputGainStatusScale(int output)
        {
            if (output <= this.MaxOutputs)
            {
                // Uses 0 to 100 as the output range, the reverse of the ranges used by the
                // percentage setters.
                AnalogScaler gainScaler = new AnalogScaler(outMin: 0, outMax: 100, inMin: -100, inMax: 10);
                return gainScaler.GetScale(Convert.ToInt32(this.Controls[$"output.{output}.gain"]));
                
            }
            else
            {
                TaldezaController.Log.LogError("Unable to get mixer output gain is greater then number of output defined in the controls: " + this.ComponentName);
                throw new Exception("Input/Outputs Do not match");
            }
        }

        public void GetOutputMute(int output)
        {
            this.Get($"output.{output}.mute");
        }

        public bool GetOutputMuteStatus(int output)
        {
            if (output <= this.MaxOutputs)
            {
                return Convert.ToBoolean(this.ControlsStrings[$"output.{output}.mute"]);
            }
            else
            {
                TaldezaController.Log.LogError("Unable to get mixer output mute is greater then number of output defined in the controls: " + this.ComponentName);
                throw new Exception("Input/Outputs Do not match");
            }
        }

        /// <summary>
        /// Setters do no range check; the name is built from the index and sent with the value and
        /// ramp.
        /// </summary>
        public void SetInputGain(int input, int value, double ramp)
        {
            this.Set($"input.{input}.gain", value, ramp);
        }

        public void SetInputGainPercentage(int input, int value, double ramp)
        {
            // Maps a 0 to 100 percentage onto the -100 to 10 gain range before sending.
            AnalogScaler gainScaler = new AnalogScaler(outMin: -100, outMax: 10, inMin: 0, inMax: 100);

            this.Set($"input.{input}.gain", gainScaler.GetScale( value), ramp);
        }

        public void SetInputMute(int input, bool value)
        {
            this.Set($"input.{input}.mute", value);
        }


        public void SetInputOutputGain(int input, int output, int value, double ramp)
        {
            this.Set($"input.{input}.output.{output}.gain", value, ramp);
        }

        public void SetInputOutputGainPercentage(int input, int output, int value, double ramp)
        {
            AnalogScaler gainScaler = new AnalogScaler(outMin: -100, outMax: 10, inMin: 0, inMax: 100);

            this.Set($"input.{input}.output.{output}.gain", gainScaler.GetScale(value), ramp);
        }

        /// <summary>
        /// Takes ramp as int, unlike SetInputGain's double.
        /// </summary>
        public void SetOutputGain(int output, int value, int ramp)
        {
            this.Set($"output.{output}.gain", value, ramp);
        }

        public void SetOutputGainPercentage(int output, int value, int ramp)
        {
            AnalogScaler gainScaler = new AnalogScaler(outMin: -100, outMax: 10, inMin: 0, inMax: 100);

            this.Set($"output.{output}.gain", gainScaler.GetScale( value), ramp);
        }

        public void SetOutputMute(int output, bool value)
        {
            this.Set($"output.{output}.mute", value);
        }
    }
    
}
