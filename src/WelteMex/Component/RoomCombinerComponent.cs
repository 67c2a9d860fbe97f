/*
 * Models a room combiner as named controls in the inherited numeric Controls and text
 * ControlsStrings tables, covering walls, background-music inputs, inputs, outputs and link
 * switches. The constructor only stores the four counts; Configure must then run once to create
 * every key the Status methods index. Get methods send a request for one control through the base
 * Get, and Status methods read the cached value with no request and no range check. Most setters
 * wrap the base Set in try/catch and log failures instead of throwing, so callers receive no
 * error; SetWall and SetWallConfig let exceptions through.
 */
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using BriveMex;
using BriveMex.Helpers;

namespace WelteMex.Component
{
    public class RoomCombinerComponent : ComponentBase
    {
        /// <summary>
        /// Creates no controls; Configure must be called after construction or the keys the Status
        /// reads use will not exist yet.
        /// </summary>
        public RoomCombinerComponent (int inputs, int outputs, int walls, int bgminput)
        { 
            this.Inputs = inputs;
            this.Outputs = outputs;
            this.Walls = walls;
            this.BgmInputs = bgminput;
        }
        
        /// <summary>
        /// A count, not a flag: any value above zero also makes Configure add the per-output and
        /// link background-music controls.
        /// </summary>
        public int BgmInputs { get; set; }
        public int Inputs { get; set; }
        public int Outputs { get; set; }
        /// <summary>
        /// Number of walls; sets how many entries GetAllWallConfigStatus returns.
        /// </summary>
        public int Walls { get; set; }

        /// <summary>
        /// With 2 walls, 1 BGM input, 4 inputs and 2 outputs it adds 27 numeric and 18 text
        /// entries, in the order walls, BGM inputs, inputs, outputs, link.
        /// </summary>
        public void Configure()
        {
            for (int i = 1; i <= this.Walls; i++)
            {
                // add wall Controls
                Controls.Add($"wall.{i}.open", 0);
                // Each wall gets both a numeric and a text entry for open and config; the text
                // config starts empty.
                Controls.Add($"wall.{i}.config", 0);
                ControlsStrings.Add($"wall.{i}.open", "false");
                ControlsStrings.Add($"wall.{i}.config", "");

            }

            for (int i = 1; i <= this.BgmInputs; i++)
            {
                // BGM inputs get a numeric gain but only a text mute, unlike regular inputs which
                // have mute in both tables.
                this.Controls.Add($"bgm.input.{i}.gain", 0);
                ControlsStrings.Add($"bgm.input.{i}.mute", "false");


            }

            for (int i = 1; i <= this.Inputs; i++)
            {
                Controls.Add($"input.{i}.gain", 0);
                Controls.Add($"input.{i}.mute", 0);
                ControlsStrings.Add($"input.{i}.mute", "false");
                

            }

            for (int i = 1; i <= this.Outputs; i++)
            {
                Controls.Add($"output.{i}.gain", 0);
                Controls.Add($"output.{i}.mute", 0);
                ControlsStrings.Add($"output.{i}.mute", "false");


                // Per-output background-music gain, mute and select exist only when BgmInputs is
                // above zero, so their readers depend on it.
                if (this.BgmInputs>0)
                {
                    Controls.Add($"output.{i}.bgm.gain", 0);
                    ControlsStrings.Add($"output.{i}.bgm.mute", "false");
                    Controls.Add($"output.{i}.bgm.select", 0);
                }
                // Combined exists in both tables, but GetOutputCombinedStatus reads only the
                // numeric one.
                Controls.Add($"output.{i}.combined", 0);
                ControlsStrings.Add($"output.{i}.combined", "false");
            }

            // Link BGM keys follow the same BgmInputs condition; the input and output link keys
            // are added in every case.
            if (this.BgmInputs > 0)
            {
                Controls.Add("link.bgm.gain", 0);
                ControlsStrings.Add("link.bgm.mute", "false");
                Controls.Add("link.bgm.select", 0);
            }
            Controls.Add("link.input.gain", 0);
            ControlsStrings.Add("link.input.mute", "false");
            Controls.Add("link.output.gain", 0);
            ControlsStrings.Add("link.output.mute", "false");

        }

        public void GetStatus()
        {
            // Delegates to the base Poll, unlike the Get methods, which each ask for one named
            // control.
            this.Poll();
        }

        public void GetBgmInputGain(int input)
        {
            // Sends a request for the BGM input gain; GetBgmInputGainStatus then reads the cached
            // number.
            this.Get($"bgm.input.{input}.gain");
        }

        public double GetBgmInputGainStatus(int input)
        {
            return Convert.ToDouble(this.Controls[$"bgm.input.{input}.gain"]);
        }

        public void GetBgmInputMute(int input)
        {
            this.Get($"bgm.input.{input}.mute");
        }

        public bool GetBgmInputMuteStatus(int input)
        {
            // Reads the text table, where mute is stored as "true" or "false"; Convert.ToBoolean
            // rejects other text with FormatException.
            return Convert.ToBoolean(this.ControlsStrings[$"bgm.input.{input}.mute"]);
        }

        public void GetInputGain(int input)
        {
            this.Get($"input.{input}.gain");
        }

        public double GetInputGainStatus(int input)
        {
            // Like every reader in this class, there is no range check: the key must have been
            // created by Configure.
            return this.Controls[$"input.{input}.gain"];
        }

        public void GetInputMute(int input)
        {
            this.Get($"input.{input}.mute");
        }

        public bool GetInputMuteStatus(int input)
        {
            return Convert.ToBoolean(this.ControlsStrings[$"input.{input}.mute"]);
        }

        public void GetLinkBgmGain()
        {
            // The link gain is requested like any other control even though its reader returns a
            // bool.
            this.Get("link.bgm.gain");
        }

        public bool GetLinkBgmGainStatus()
        {
            // Converts the numeric entry to bool: zero gives false and any other value, even 0.5,
            // gives true.
            return Convert.ToBoolean(this.Controls["link.bgm.gain"]);
        }

        public void GetLinkBgmMute()
        {
            this.Get("link.bgm.mute");
        }

        public bool GetLinkBgmMuteStatus()
        {
            return Convert.ToBoolean(this.ControlsStrings["link.bgm.mute"]);
        }

        public void GetLinkBgmSelect()
        {
            this.Get("link.bgm.select");
        }

        public bool GetLinkBgmSelectStatus()
        {
            // Select is also read as a bool from its number, so only zero versus nonzero is
            // visible.
            return Convert.ToBoolean(this.Controls["link.bgm.select"]);
        }

        public void GetLinkInputGain()
        {
            this.Get("link.input.gain");
        }

        public bool GetLinkInputGainStatus()
        {
            return Convert.ToBoolean(this.Controls["link.input.gain"]);
        }

        public void GetLinkInputMute()
        {
            this.Get("link.input.mute");
        }

        public bool GetLinkInputMuteStatus()
        {
            return Convert.ToBoolean(this.ControlsStrings["link.input.mute"]);
        }

        public void GetLinkOutputGain()
        {
            this.Get("link.output.gain");
        }

        public bool GetLinkOutputGainStatus()
        {
            return Convert.ToBoolean(this.Controls["link.output.gain"]);
        }

        public void GetLinkOutputMute()
        {
            this.Get("link.output.mute");
        }

        public bool GetLinkOutputMuteStatus()
        {
            return Convert.ToBoolean(this.ControlsStrings["link.output.mute"]);
        }

        public void GetOutputBgmGain(int output)
        {
            this.Get($"output.{output}.bgm.gain");
        }

        /// <summary>
        /// Reads a key that Configure adds only when BgmInputs was above zero.
        /// </summary>
        public double GetOutputBgmGainStatus(int output)
        {
            return Convert.ToDouble(this.Controls[$"output.{output}.bgm.gain"]);
        }

        public void GetOutputBgmMute(int output)
        {
            this.Get($"output.{output}.bgm.mute");
        }

        public bool GetOutputBgmMuteStatus(int output)
        {
            return Convert.ToBoolean(this.ControlsStrings[$"output.{output}.bgm.mute"]);
        }

        public void GetOutputBgmSelect(int output)
        {
            this.Get($"output.{output}.bgm.select");
        }

        /// <summary>
        /// Returns the number as a double, while the link select is read as a bool.
        /// </summary>
        public double GetOutputBgmSelectStatus(int output)
        {
            return Convert.ToDouble(this.Controls[$"output.{output}.bgm.select"]);
        }

        public void GetOutputCombined(int output)
        {
            this.Get($"output.{output}.combined");
        }

        public bool GetOutputCombinedStatus(int output)
        {
            // Reads the numeric entry, not the text combined entry added beside it.
            return Convert.ToBoolean(this.Controls[$"output.{output}.combined"]);
        }

        public void GetOutputGain(int output)
        {
            this.Get($"output.{output}.gain");
        }

        public int GetOutputGainStatusScale(int output)
        {

            // Maps a -100 to 10 gain onto 0 to 100; Convert.ToInt32 first rounds half to even, so
            // -6.5 becomes -6.
            AnalogScaler gainScaler = new AnalogScaler(outMin: 0, outMax: 100, inMin: -100, inMax: 10);

            return gainScaler.GetScale(Convert.ToInt32(this.Controls[$"output.{output}.gain"]));
        }

        public double GetOutputGainStatus(int output)
        {
            // Returns the raw numeric gain, unscaled.
            return Convert.ToDouble(this.Controls[$"output.{output}.gain"]);
        }

    

        public void GetOutputMute(int output)
        {
            this.Get($"output.{output}.mute");
        }

        public bool GetOutputMuteStatus(int output)
        {
            return Convert.ToBoolean(this.ControlsStrings[$"output.{output}.mute"]);
        }

        public void GetWall(int wall)
        {
            this.Get($"wall.{wall}.open");
        }

        public void GetWallConfig(int wall)
        {
            this.Get($"wall.{wall}.config");
        }

        public string GetWallConfigStatus(int wall)
        {
            // Returns the text config entry, which Configure starts as an empty string.
            return this.ControlsStrings[$"wall.{wall}.config"];
        }

        /// <summary>
        /// Collects the config text of walls 1 to Walls in order; with Walls at zero the list is
        /// empty.
        /// </summary>
        public List<string> GetAllWallConfigStatus()
        { 
          
            List<string> oWallConfigs= new List<string>();
            for (int i = 1; i <= this.Walls; i++)
            {
                oWallConfigs.Add( this.GetWallConfigStatus(i));
            }

            return oWallConfigs;
        }

        public bool GetWallStatus(int wall)
        {
            // Open state comes from the text table; the numeric open entry is not read here.
            return Convert.ToBoolean(this.ControlsStrings[$"wall.{wall}.open"]);
        }

        public void SetBgmInputGain(int input, int level, int ramp)
        {
            // Any failure is logged and swallowed, so callers get no signal that Set threw.
            try
            {
                this.Set($"bgm.input.{input}.gain", level, ramp);
            }
            catch (Exception e)
            {

                TaldezaController.Log.LogError(e, "Unable to set BGM input gain");
            }
            
        }

        public void SetBgmInputMute(int input, bool value)
        {
            try
            {
                this.Set($"bgm.input.{input}.mute", value);
            }
            catch (Exception e)
            {

                TaldezaController.Log.LogError(e, "Unable to set BGM input mute");
            }
        }

        /// <summary>
        /// Level and ramp pass through unscaled, and failures are only logged, as in the other
        /// setters.
        /// </summary>
        public void SetInputGain(int input, int level, int ramp)
        {
            try
            {
                this.Set($"input.{input}.gain", level, ramp);
            }
            catch (Exception e)
            {

                TaldezaController.Log.LogError(e, "Unable to set BGM input gain");
            }
        }

        public void SetInputMute(int input, bool value)
        {
            try
            {
                this.Set($"input.{input}.mute", value);
            }
            catch (Exception e)
            {

                TaldezaController.Log.LogError(e, "Unable to set input mute");
            }
        }

        /// <summary>
        /// Link setters send a bool as the control value, with no ramp.
        /// </summary>
        public void SetLinkBgmGain(bool value)
        {
            try
            {
                this.Set($"link.bgm.gain", value);
            }
            catch (Exception e)
            {

                TaldezaController.Log.LogError(e, "Unable to set Link BGM gain");
            }
        }

        public void SetLinkBgmMute(bool value)
        {
            try
            {
                this.Set($"link.bgm.mute", value);
            }
            catch (Exception e)
            {

                TaldezaController.Log.LogError(e, "Unable to set input mute");
            }
        }

        public void SetLinkBgmSelect(bool value)
        {
            try
            {
                this.Set("link.bgm.select", value);
            }
            catch (Exception e)
            {

                TaldezaController.Log.LogError(e, "Unable to set input mute");
            }
        }
        public void SetLinkInputGain(bool value)
        {
            try
            {
                this.Set($"link.input.gain", value);
            }
            catch (Exception e)
            {

                TaldezaController.Log.LogError(e, "Unable to set BGM input gain");
            }
        }

        public void SetLinkInputMute(bool value)
        {
            try
            {
                this.Set($"link.input.mute", value);
            }
            catch (Exception e)
            {

                TaldezaController.Log.LogError(e, "Unable to set input mute");
            }
        }

        public void SetLinkOutputGain(bool value)
        {
            try
            {
                this.Set($"link.output.gain", value);
            }
            catch (Exception e)
            {

                TaldezaController.Log.LogError(e, "Unable to set BGM Output gain");
            }
        }

        public void SetLinkOutputMute(bool value)
        {
            try
            {
                this.Set($"link.output.mute", value);
            }
            catch (Exception e)
            {

                TaldezaController.Log.LogError(e, "Unable to set Output mute");
            }
        }

        public void SetOutputBgmGain(int output, int level, int ramp)
        {
            try
            {
                this.Set($"output.{output}.bgm.gain", level, ramp);
            }
            catch (Exception e)
            {

                TaldezaController.Log.LogError(e, "Unable to set BGM Output gain");
            }
        }

        public void SetOutputBgmMute(int output, bool value)
        {
            try
            {
                this.Set($"output.{output}.bgm.mute", value);
            }
            catch (Exception e)
            {

                TaldezaController.Log.LogError(e, "Unable to set Output mute");
            }
        }

        /// <summary>
        /// Sends the int selection with no ramp.
        /// </summary>
        public void SetOutputBgmSelect(int output, int value)
        {
            try
            {
                this.Set($"output.{output}.bgm.select", value);
            }
            catch (Exception e)
            {

                TaldezaController.Log.LogError(e, "Unable to set output bgm value");
            }
        }

        public void SetOutputCombined(int output, bool value)
        {
            try
            {
                this.Set($"output.{output}.combined", value);
            }
            catch (Exception e)
            {

                TaldezaController.Log.LogError(e, "Unable to set Output mute");
            }
        }

        public void SetOutputGain(int output, int level, int ramp)
        {
            try
            {
                this.Set($"output.{output}.gain", level, ramp);
            }
            catch (Exception e)
            {

                TaldezaController.Log.LogError(e, "Unable to set BGM Output gain");
            }
            
        }

        /// <summary>
        /// Ramp is a double here, while SetOutputGain takes an int.
        /// </summary>
        public void SetOutputGainPercentage(int output, int percent, double ramp)
        {
            // Maps a 0 to 100 percentage onto the -100 to 10 gain range.
            AnalogScaler gainScaler = new AnalogScaler(outMin: -100, outMax: 10, inMin: 0, inMax: 100);

            // Declared before the try so the log can report a scaled value even when GetScale
            // throws; in that case it reports 0.
            int value = 0;

            try
            {
                // If GetScale throws, Set is never called and no gain is sent.
                value = gainScaler.GetScale(percent);

                this.Set($"output.{output}.gain", value, ramp);
            }
            catch (Exception e)
            {

                TaldezaController.Log.LogError(e, "Error Setting percentage value {Percent}, scaled {Scale}", percent, value);
            }
        }

        public void SetOutputMute(int output, bool value)
        {
            try
            {
                this.Set($"output.{output}.mute", value);
            }
            catch (Exception e)
            {

                TaldezaController.Log.LogError(e, "Unable to set Output mute");
            }
        }

        /// <summary>
        /// No try/catch here, so exceptions from Set reach the caller.
        /// </summary>
        public void SetWall(int wall, bool state)
        {
            this.Set($"wall.{wall}.open", state);
        }

        public void SetWallConfig(int wall, string values)
        {
            
            // Sends the config text as given, with no check.
            this.Set($"wall.{wall}.config", values);
        }


    }
}
