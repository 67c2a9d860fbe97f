using WelteMex.Component;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace BriveMex.Component
{
    public class ToggleComponent : ComponentBase
    {
        public ToggleComponent(int numberToggles)
        {
            this.NumberofToggles = numberToggles;
        }

        public ToggleComponent()
        {

        }

        int NumberofToggles { get; set; }


        public void ConfigureControls()
        {
            // Toggles are numbered from 1 to NumberofToggles inclusive. The parameterless
            // constructor leaves the count at 0, so none are added.
            for (int i = 1; i <= NumberofToggles; i++)
            {
                this.ControlsStrings.Add($"toggle.{i}", "false");
                this.Controls.Add($"toggle.{i}", 0);
            }

            
        }
        //This is a fallback incase you end up with inputs that havent been added and you need to add them after
        public void AddInputControls(int i)
        {
            // Returns early for a toggle already registered, so repeat calls change nothing.
            if(this.ControlsStrings.ContainsKey($"toggle.{i}")) { return; }

            this.ControlsStrings.Add($"toggle.{i}", "false");
            this.Controls.Add($"toggle.{i}", 0);
        }

        public void SetToggleState(int toggle, bool state)
        {
            this.Set($"toggle.{toggle}" ,state);
            // The cache is updated right after sending, without waiting for a reply. bool.ToString
            // stores "True" or "False".
            ControlsStrings[$"toggle.{toggle}"] = state.ToString();
        }

        //gets the toggle states. helpful prior to setting to check if you actually need to send anything.
        public void GetToggle(int toggle)
        {
            this.Get($"toggle.{toggle}");
        }

        public bool GetToggleStatus(int toggle)
        {
            // Convert.ToBoolean accepts both the initial "false" and the "True"/"False" written by
            // SetToggleState, ignoring case.
            return Convert.ToBoolean(ControlsStrings[$"toggle.{toggle}"]);
        }

    }
}
