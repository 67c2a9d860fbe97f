/*
 * Models a router whose outputs each have a numeric select holding the routed input and a mute
 * stored in both tables. MaxInputs and MaxOutputs bound the checks, and ConfigureControls creates
 * keys for outputs 1 to MaxOutputs. Status reads log and throw on an output that is too large,
 * while setters only log and skip the send. Each setter follows its Set with a Get of the same
 * control so the cached value is requested again.
 */
using System;
using Microsoft.Extensions.Logging;
using BriveMex;



namespace WelteMex.Component
{
    public class RouterComponent : ComponentBase
    {

        public RouterComponent(int maxInputs, int maxOutputs)
        {
            this.MaxInputs = maxInputs;
            this.MaxOutputs = maxOutputs;

        }

        /// <summary>
        /// Leaves both maxima at zero, so until they are set any output index of 1 or more fails
        /// the checks.
        /// </summary>
        public RouterComponent()
        {
          

        }

        public int MaxInputs { get; set; }
        public int MaxOutputs { get; set; }
        public void ConfigureControls()
        {
            for (int i = 1; i <= this.MaxOutputs; i++)
            {
                ControlsStrings.Add($"mute.{i}", "false");
                Controls.Add($"select.{i}", 0);
                Controls.Add($"mute.{i}", 0);
            }
        }

        /// <summary>
        /// Adds one output's keys without raising MaxOutputs, so checks still reject the new index
        /// if it exceeds that count.
        /// </summary>
        public void AddOutput(int i)
        {
            ControlsStrings.Add($"mute.{i}", "false");
            Controls.Add($"select.{i}", 0);
            Controls.Add($"mute.{i}", 0);
        }

        public bool GetMuteStatus(int output)
        {
            if (output <= this.MaxOutputs)
            {
                return Convert.ToBoolean(this.ControlsStrings[$"mute.{output}"]);
            }
            else
            {
                TaldezaController.Log.LogError("Unable to get mute, output is greater then number of output defined in the controls: {ComponentName} Inputs {MaxInputs}, Outputs {MaxOutputs}", this.ComponentName, this.MaxInputs, this.MaxOutputs);

                throw new Exception("Input/Outputs Do not match");
            }

           
        }

        /// <summary>
        /// Returns the input number held in this output's select control.
        /// </summary>
        public double GetRouteStatus(int output)
        {
            if (output <= this.MaxOutputs)
            {
                return this.Controls[$"select.{output}"];
            }
            else
            {

                TaldezaController.Log.LogError("Unable to get route, output is greater then number of output defined in the controls: {ComponentName} Inputs {MaxInputs}, Outputs {MaxOutputs}", this.ComponentName, this.MaxInputs, this.MaxOutputs);

                throw new Exception("Input/Outputs Do not match");
            }
        }


        public void SetMute(int output, bool state)
        {
            if (output <= this.MaxOutputs)
            {
                // Set then Get, so the mute is requested again right after the change.
                Set($"mute.{output}", state);

                this.Get($"mute.{output}");
            }
            else
            {
                TaldezaController.Log.LogError("Unable to set mute, output is greater then number of output defined in the controls: {ComponentName} Inputs {MaxInputs}, Outputs {MaxOutputs}", this.ComponentName, this.MaxInputs, this.MaxOutputs);
                
            }
            
        }

        /// <summary>
        /// Unmutes before selecting: SetRoute(3, 2) on a 4 by 4 router sends mute.2 false, requests
        /// it, sends select.2 as 3 with ramp 0, then requests select.2. Nothing is sent if either
        /// index is too large.
        /// </summary>
        public void SetRoute(int input, int output)
        {
            if (input <= this.MaxInputs)
            {
                if (output <= this.MaxOutputs)
                {
                    Set($"mute.{output}", false);
                    Get($"mute.{output}");
                    Set($"select.{output}", input, 0);
                    Get($"select.{output}");
                }
                else
                {
                    TaldezaController.Log.LogError("Unable to get route, output is greater then number of output defined in the controls: {ComponentName} Inputs {MaxInputs}, Outputs {MaxOutputs}", this.ComponentName, this.MaxInputs, this.MaxOutputs);

                }
            }
            else
            {
                TaldezaController.Log.LogError("Unable to set route, input is greater then number of inputs defined in the controls: {ComponentName} Inputs {MaxInputs}, Outputs {MaxOutputs}", this.ComponentName, this.MaxInputs, this.MaxOutputs);
                
            }


        }
        

      

        
    }
}
