/*
 * Wraps a component's Bluetooth controls on top of the inherited ComponentBase. ConfigureControls
 * registers the clear, lock, pair and name keys with their starting values. The setters turn ints
 * or strings into control values and push them through the inherited Set. A name change is applied
 * by pulsing a separate apply control. The constructor hooks BluetoothChanged so that each raise
 * is logged.
 */
using WelteMex.Component;
using BriveMex.Helpers;
using WelteMex;
using System;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace BriveMex.Component
{
    public class BluetoothComponent: ComponentBase
    {
        private const string BTBTNCLEAR = "BTBtnClear";
        private const string BTBTNLOCK = "BTBtnLock";
        private const string BTBTNPAIR = "BTBtnPair";
        private const string BTNAME = "BTName";
        private const string BTNAMEAPPLY = "BTNameApply";
        public string FriendlyName;

        public BluetoothComponent()
        {
            // Subscribing in the constructor means the handler is attached for the whole life of
            // the instance, before any control is configured.
            BluetoothChanged += OnBluetoothChanged;
        }

        private void OnBluetoothChanged(object sender, GenericEventArgs e)
        {
            TaldezaController.Log.LogInformation("BluetoothChanged");
        }

        public void ConfigureControls()
        {
            this.ControlsStrings.Add(BTBTNCLEAR, "false");
            this.ControlsStrings.Add(BTBTNLOCK, "false");
            this.ControlsStrings.Add(BTBTNPAIR, "false");
            this.ControlsStrings.Add(BTNAME, "");
            this.Controls.Add(BTNAME, 0);
        }

        /// <summary>
        /// The name is set first. Then BTNameApply is driven true, held for 200 ms and driven back
        /// to false, like a momentary press. Awaiting the task means the reset has been sent before
        /// the caller goes on.
        /// </summary>
        public async Task SetFriendlyName(string newName) // when BT is set to Frienfly name is updated
        {
            this.Set(BTNAME,newName);
            this.Set(BTNAMEAPPLY, true);
            await Task.Delay(200);
            this.Set(BTNAMEAPPLY, false);
        }


        public void SetPairMode(int state)  // The Pair Button is set to state :0 for false :1 for true
        {
            TaldezaController.Log.LogInformation($"BluetoothComponent SetPairMode with state: {state}");
            this.Set(BTBTNPAIR, IntToBool(state)); ;
        }

        public void SetClearMode(int state) //  The Clear Button is set to state :0 for false :1 for true
        {
            this.Set(BTBTNCLEAR, IntToBool(state));
        }

        public void SetButtonState(int state) // sets the lock state
        {
            this.Set(BTBTNLOCK, IntToBool(state));
        }

        /// <summary>
        /// Returns the string held locally under BTName, which ConfigureControls seeds as empty.
        /// </summary>
        public string GetName()
        {
            return ControlsStrings[BTNAME];
        }


        /// <summary>
        /// Only 0 maps to false; 1, -1 and 5 all map to true.
        /// </summary>
        private bool IntToBool(int reqState)
        {
            if (reqState == 0)
                return false;
            else
                return true;
        }
       
    }
}
