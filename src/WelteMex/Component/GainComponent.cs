/*
 * Wraps a component with a single "gain" and a single "mute" control. It checks gain against a
 * configured range before sending and converts between a percentage and that range with
 * AnalogScaler.
 */
using System;
using Microsoft.Extensions.Logging;
using BriveMex.Helpers;

namespace WelteMex.Component
{
    public class GainComponent : ComponentBase
    {
        public GainComponent(double maxGain, double minGain)
        {
            this.MaxGainValue = maxGain;
            this.MinGainValue = minGain;
            // The base constructor has already created the maps. The seeded lowercase "false"
            // never equals the "True"/"False" text that CheckMute stores, so the first mute reply
            // through Process raises MuteChanged.
            this.Controls.Add("gain", 0);
            this.Controls.Add("mute", 0);
            this.ControlsStrings.Add("mute", "false");
        }

        public double MaxGainValue { get; set; }
        public double MinGainValue { get; set; }

        public int GainValuePercent
        {
            get
            {
                // Convert.ToInt32 rounds the bounds and the current gain to whole numbers, with
                // halves going to even, so -10.5 becomes -10. SetGainPercentage builds the scaler
                // with the two ranges in the opposite order.
                var scaler = new AnalogScaler(0, 100, Convert.ToInt32(this.MinGainValue),
                    Convert.ToInt32(this.MaxGainValue));
                return scaler.GetScale(Convert.ToInt32(this.GainValue));
            }
        }

        public double GainValue => this.Controls["gain"];

        /// <summary>
        /// Convert.ToBoolean accepts "True" or "False" in any letter case; any other cached text
        /// throws FormatException.
        /// </summary>
        public bool MuteValue => Convert.ToBoolean(this.ControlsStrings["mute"]);


        public void GetGainValue()
        {
            try
            {
                this.Get("gain");
            }
            catch (Exception e)
            {
                TaldezaController.Log.LogError(e, "Unable to get Gain Value");
            }
        }

        public void GetMuteValue()
        {
            try
            {
                this.Get("mute");
            }
            catch (Exception e)
            {
                TaldezaController.Log.LogError(e, "Unable to get Gain Mute Value");
            }
        }


        public void SetGainPercentage(int percent, double ramp)
        {
            var scaler = new AnalogScaler(Convert.ToInt32(this.MinGainValue), Convert.ToInt32(this.MaxGainValue), 0, 100);
            int scale = 0;
            try
            {
                scale = scaler.GetScale(percent);
                this.SetGain(scale, ramp);
            }
            catch (Exception e)
            {
                TaldezaController.Log.LogError(e, "Error Setting percentage value {Percent}, scaled {Scale}", percent, scale);
            }
        }

        public void SetGain(int value, double ramp)
        {
            try
            {
                // Both bounds are inclusive. A value equal to MaxGainValue or MinGainValue is
                // sent; anything outside is logged and dropped without a request.
                if (this.MaxGainValue < value)
                {
                    TaldezaController.Log.LogError(
                        "Unable to Set Gain for {ComponentName}, Input value {Value}, Max Gain {this.MaxGainValue}, Max Gain {MaxGainValue}", this.ComponentName, value, this.MaxGainValue);
                    return;
                }

                if (this.MinGainValue > value)
                {
                    TaldezaController.Log.LogError(
                        "Unable to Set Gain for {ComponentName}, Input value {Value}, Max Gain {this.MaxGainValue}, Min Gain {MinGainValue}", this.ComponentName, value, this.MinGainValue);
                    return;
                }

                this.Set("gain", value, ramp);
            }
            catch (Exception e)
            {
                TaldezaController.Log.LogError(e, "Unable to set gain value {Value}", value);
            }
        }

        public void SetMute(bool state)
        {
            try
            {
                this.Set("mute", state);
            }
            catch (Exception e)
            {
                TaldezaController.Log.LogError(e, "Unable to set gain mute value {State}", state);
            }
        }
    }
}
