/*
 * Builds the per-channel control names of a multi-input component and sets or reads each channel's
 * phantom power. The phantom power name gets a ".stagger" suffix when Flex is set.
 */
using System;
using Microsoft.Extensions.Logging;

namespace WelteMex.Component
{
    public class InputComponent : ComponentBase
    {
        public InputComponent(int inputs)
        {
            this.NumberOfInputs = inputs;
        }

        public InputComponent()
        {
        }

        private int NumberOfInputs { get; set; }

        public bool Flex { get; set; }

        private bool Testing { get; set; }

        private bool TestSuccess { get; set; }

        public void ConfigureControls()
        {
            // Uses Add, so running this twice, or after AddInputControls for the same channel,
            // throws ArgumentException on a duplicate key. Flex must be set beforehand, because
            // the phantom name is fixed here. With the parameterless constructor the count is 0,
            // so nothing is added.
            for (var i = 1; i <= this.NumberOfInputs; i++)
            {
                this.ControlsStrings.Add($"channel.{i}.clip", "false");
                this.ControlsStrings.Add($"channel.{i}.clip.hold", "false");
                this.Controls.Add($"channel.{i}.digital.input.level", 0);
                this.Controls.Add($"channel.{i}.input.gain", 0);
                this.ControlsStrings.Add($"channel.{i}.input.invert", "false");
                this.ControlsStrings.Add($"channel.{i}.input.mute", "false");
                this.ControlsStrings.Add($"channel.{i}.phantom.power{(this.Flex ? ".stagger" : string.Empty)}",
                    "false");
                this.Controls.Add($"channel.{i}.phantom.power{(this.Flex ? ".stagger" : string.Empty)}", 0);
                this.Controls.Add($"channel.{i}.preamp.gain", 0);
                this.Controls.Add($"channel.{i}.sensitivity", 0);
            }
        }

        public void AddInputControls(int i)
        {
            // Raises the count to the highest channel seen, so later SetPhantomPower calls accept
            // that channel. The clip entry stands for the whole set, so a channel that was already
            // added is left alone.
            if (i > this.NumberOfInputs)
                this.NumberOfInputs = i;
            if (this.ControlsStrings.ContainsKey($"channel.{i}.clip"))
                return;
            this.ControlsStrings.Add($"channel.{i}.clip", "false");
            this.ControlsStrings.Add($"channel.{i}.clip.hold", "false");
            this.Controls.Add($"channel.{i}.digital.input.level", 0);
            this.Controls.Add($"channel.{i}.input.gain", 0);
            this.ControlsStrings.Add($"channel.{i}.input.invert", "false");
            this.ControlsStrings.Add($"channel.{i}.input.mute", "false");
            this.ControlsStrings.Add($"channel.{i}.phantom.power{(this.Flex ? ".stagger" : string.Empty)}",
                "false");
            this.Controls.Add($"channel.{i}.phantom.power{(this.Flex ? ".stagger" : string.Empty)}", 0);
            this.Controls.Add($"channel.{i}.preamp.gain", 0);
            this.Controls.Add($"channel.{i}.sensitivity", 0);
        }

        public void SetPhantomPower(int input, bool state)
        {
            // Channels above the count are logged and rejected without a request. Set(bool) then
            // writes 1 or 0 and "True"/"False" to both maps.
            if (input > this.NumberOfInputs)
            {
                TaldezaController.Log.LogError("Unable to set Phantom Power for Input {Input}, Max Inputs {NumberOfInputs}", input, this.NumberOfInputs);
                return;
            }

            this.Set($"channel.{input}.phantom.power{(this.Flex ? ".stagger" : string.Empty)}", state);
            this.Controls[$"channel.{input}.phantom.power{(this.Flex ? ".stagger" : string.Empty)}"] =
                Convert.ToDouble(state);
            this.ControlsStrings[$"channel.{input}.phantom.power{(this.Flex ? ".stagger" : string.Empty)}"] =
                state.ToString();
        }

        public void GetPhantomPower(int input)
        {
            this.Get($"channel.{input}.phantom.power{(this.Flex ? ".stagger" : string.Empty)}");
        }


        public bool GetPhantomPowerStatus(int input)
        {
            // Reads the numeric cache, where non-zero means on. The indexer throws
            // KeyNotFoundException if the entry for the current Flex setting was never added.
            return Convert.ToBoolean(this.Controls[$"channel.{input}.phantom.power{(this.Flex ? ".stagger" : string.Empty)}"]);
        }
    }
}
