/*
 * Keeps a local cache of one remote component's control values and turns replies from the JSON-RPC
 * connection into change events. Each control is held in Controls as a number and in
 * ControlsStrings as text. The Set overloads send Component.Set and update the cache at once. Get,
 * Poll and GetCurrentStatus send Component.Get and pass Process as the reply handler. Process and
 * ProcessChangeGroup pick which event to raise by searching the lowercased control name for
 * substrings such as "gain" or "mute". Derived classes fill the maps in their own constructors,
 * which works because this constructor runs first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;
using BriveMex.ChangeGroup;
using BriveMex.Helpers;
using BriveMex.JRPC;
using WelteMex.ChangeGroup;
using WelteMex.Connection;

namespace WelteMex.Component
{
    public class ComponentBase
    {
        public ComponentBase()
        {
            this.Controls = new Dictionary<string, double>();
            this.ControlsStrings = new Dictionary<string, string>();
            this.ChangeGroupControls = new List<ChangeGroupControlsName>();
        }

        public string ComponentName { get; set; }

        public string NormalizedName { get; set; }

        /// <summary>
        /// Keyed by the control name exactly as the device reports it. A name can be in both maps,
        /// and Poll and AddChangeGroup(changeGroup) read only this map's keys.
        /// </summary>
        internal Dictionary<string, double> Controls { get; set; }

        internal List<ChangeGroupControlsName> ChangeGroupControls { get; set; }

        internal Dictionary<string, string> ControlsStrings { get; set; }

        internal bool SyncRequested { get; set; }

        /// <summary>
        /// Each event starts with an empty handler, so the Invoke calls below never hit a null
        /// delegate. Handlers get the control name as the third GenericEventArgs argument, with 0
        /// for the other two.
        /// </summary>
        public event EventHandler<GenericEventArgs> GainChanged = (c, d) => { };

        public event EventHandler<GenericEventArgs> MuteChanged = (c, d) => { };

        public event EventHandler<GenericEventArgs> SourceChanged = (c, d) => { };

        public event EventHandler<GenericEventArgs> WallChanged = (c, d) => { };

        public event EventHandler<GenericEventArgs> PhantomPowerChanged = (c, d) => { };

        public event EventHandler<GenericEventArgs> ToggleChanged = (c, d) => { };

        public event EventHandler<GenericEventArgs> BluetoothChanged = (c, d) => { };

        public void AddChangeGroup(ChangeGroupControl changeGroup, List<string> controls)
        {
            // Appends the given names to whatever ChangeGroupControls already holds, then
            // registers that whole list, so earlier names are passed again along with the new
            // ones.
            foreach (ChangeGroupControlsName control in controls.Select(control => new ChangeGroupControlsName
                         { Name = control }))
            {
                this.ChangeGroupControls.Add(control);
            }

            changeGroup.AddComponentGroup(this, this.ProcessChangeGroup, this.ChangeGroupControls);
        }

        public void AddChangeGroup(ChangeGroupControl changeGroup)
        {
            // Takes only the numeric map's keys, so names held only in ControlsStrings are not
            // registered.
            foreach (var control in new List<string>(this.Controls.Keys)
                         .Select(control => new ChangeGroupControlsName { Name = control }))
            {
                this.ChangeGroupControls.Add(control);
            }

            changeGroup.AddComponentGroup(this, this.ProcessChangeGroup, this.ChangeGroupControls);
        }

        public void RemoveChangeGroup(ChangeGroupControl changeGroup)
        {
            // Unregisters with the current list before clearing it; clearing first would pass an
            // empty list.
            changeGroup.RemoveComponentGroup(this, this.ChangeGroupControls);
            this.ChangeGroupControls.Clear();
        }

        public void RemoveChangeGroup(ChangeGroupControl changeGroup, List<ChangeGroupControlsName> controls)
        {
            // Sends ChangeGroup.Remove straight to the device for the given names, with no reply
            // handler, and leaves ChangeGroupControls unchanged.
            var id = JrpcHelpers.NewId();
            TcpConnection.SendData(id, null,
                JrpcHelpers.GetRequestString(id, "ChangeGroup.Remove",
                    new
                    {
                        Id = changeGroup.Id,
                        Component = new[] { new { Name = this.ComponentName, Controls = controls } }
                    }));
        }

        public void GetCurrentStatus()
        {
            // The flag is set before any request goes out and this class never clears it, so only
            // the first call sends anything.
            if (this.SyncRequested)
                return;

            this.SyncRequested = true;

            // Unlike Poll, this also covers string-only controls by joining both maps' keys. There
            // is no de-duplication, so a name kept in both maps is requested twice.
            var changeGroupControlList = new List<string>(this.Controls.Keys).Concat(this.ControlsStrings.Keys)
                .ToList().Select(control => new ChangeGroupControlsName { Name = control }).ToList();

            // A list of more than 140 names goes out as several Component.Get requests, one for
            // each ChunkBy batch, each with its own id. The early return stops the single request
            // below from also being sent. A list of exactly 140 still uses one request.
            if (changeGroupControlList.Count > 140)
            {
                foreach (var l in changeGroupControlList.ChunkBy(140))
                {
                    var id = JrpcHelpers.NewId();
                    TcpConnection.SendData(id, this.Process,
                        JrpcHelpers.GetRequestString(id, "Component.Get", new { Name = this.ComponentName, Controls = l }));
                }

                return;
            }

            {
                var id = JrpcHelpers.NewId();
                TcpConnection.SendData(id, this.Process,
                    JrpcHelpers.GetRequestString(id, "Component.Get",
                        new { Name = this.ComponentName, Controls = changeGroupControlList }));
            }
        }

        public void Poll()
        {
            // Requests only the numeric controls and has no SyncRequested guard, so it can be
            // called repeatedly.
            var changeGroupControlList = new List<string>(this.Controls.Keys).ToList()
                .Select(control => new ChangeGroupControlsName { Name = control }).ToList();

            if (changeGroupControlList.Count > 140)
            {
                foreach (var l in changeGroupControlList.ChunkBy(140))
                {
                    var id = JrpcHelpers.NewId();
                    TcpConnection.SendData(id, this.Process,
                        JrpcHelpers.GetRequestString(id, "Component.Get", new { Name = this.ComponentName, Controls = l }));
                }

                return;
            }

            {
                var id = JrpcHelpers.NewId();
                TcpConnection.SendData(id, this.Process,
                    JrpcHelpers.GetRequestString(id, "Component.Get",
                        new { Name = this.ComponentName, Controls = changeGroupControlList }));
            }
        }

        /// <summary>
        /// Seeds an unknown control with 0 in both maps, so the first reply for it is treated as an
        /// existing value rather than a new one.
        /// </summary>
        internal void Get(string controlName)
        {
            var id = JrpcHelpers.NewId();
            if (!this.Controls.ContainsKey(controlName))
            {
                this.Controls.Add(controlName, 0);
                this.ControlsStrings.TryAdd(controlName, "0");
            }

            TcpConnection.SendData(id, this.Process,
                JrpcHelpers.GetRequestString(id, "Component.Get",
                    new
                        { Name = this.ComponentName, Controls = new[] { new { Name = controlName } } }));
        }

        protected void Set(string controlName, int value, double ramp)
        {
            var id = JrpcHelpers.NewId();

            // With a null handler, the device's reply to a Set is not processed.
            TcpConnection.SendData(id, null,
                JrpcHelpers.GetRequestString(id, "Component.Set",
                    new
                    {
                        Name = this.ComponentName,
                        Controls = new[] { new { Name = controlName, Value = value, Ramp = ramp } }
                    }));

            // The cache is updated right after sending, without waiting for a reply. A later reply
            // carrying the same value therefore does not count as a change in CheckGain or in the
            // gain test of ProcessChangeGroup.
            this.Controls[controlName] = value;
            this.ControlsStrings[controlName] = value.ToString();
        }

        protected void Set(string controlName, bool value)
        {
            var id = JrpcHelpers.NewId();

            TcpConnection.SendData(id, null,
                JrpcHelpers.GetRequestString(id, "Component.Set",
                    new
                    {
                        Name = this.ComponentName,
                        Controls = new[] { new { Name = controlName, Value = value } }
                    }));

            // The text is stored as "True"/"False" and the number as 1 or 0; CheckMute and
            // CheckPhantom compare against this capitalised form.
            this.ControlsStrings[controlName] = value.ToString();
            this.Controls[controlName] = Convert.ToInt32(value);
        }

        protected void Set(string controlName, int value)
        {
            var id = JrpcHelpers.NewId();

            TcpConnection.SendData(id, null,
                JrpcHelpers.GetRequestString(id, "Component.Set",
                    new
                    {
                        Name = this.ComponentName,
                        Controls = new[] { new { Name = controlName, Value = value } }
                    }));

            this.Controls[controlName] = value;
            this.ControlsStrings[controlName] = value.ToString();
        }

        protected void Set(string controlName, string value)
        {
            var id = JrpcHelpers.NewId();

            TcpConnection.SendData(id, null,
                JrpcHelpers.GetRequestString(id, "Component.Set",
                    new {
                        Name = this.ComponentName,
                        Controls = new[] {new {Name = controlName, Value = value}}
                    }));

            // Only the text map is written, so a name that is new here gets no numeric entry.
            this.ControlsStrings[controlName] = value;
        }


        private void Process(string data)
        {
            try
            {
                TaldezaController.Log.LogDebug("{ComponentName} Processing Data {Data}", this.ComponentName, data);
                // Any reply containing this phrase is logged and dropped before parsing.
                if (data.Contains("does not exist"))
                {
                    TaldezaController.Log.LogInformation("Trying to process control for {ComponentName} when data does not exist {Data}"
                        , this.ComponentName, data);
                    return;
                }

                var jobj = JToken.Parse(data);
                // Each entry needs Name, Value and String. If a lookup fails, the catch below logs
                // the exception and the rest of the reply is skipped.
                foreach (var result in jobj["result"]["Controls"])
                {
                    var controlName = result["Name"].ToString();
                    var value = result["Value"].Value<double>();
                    var strValue = result["String"].Value<string>();

                    // The tests run in order and the first match wins, so a name containing both
                    // "gain" and "mute" goes only to CheckGain. Toggle and btname are tested
                    // separately, so a name containing both raises both events.
                    if (controlName.ToLower().Contains("gain")) this.CheckGain(controlName, value, strValue);
                    else if (controlName.ToLower().Contains("mute")) this.CheckMute(controlName, value, strValue);
                    else if (controlName.ToLower().Contains("select")) this.CheckSelect(controlName, value, strValue);
                    else if (controlName.ToLower().Contains("wall")) this.CheckWall(controlName, value, strValue);
                    else if (controlName.ToLower().Contains("phantom"))
                        this.CheckPhantom(controlName, value, strValue);
                    else
                    {
                        if (controlName.ToLower().Contains("toggle")) this.CheckToggle(controlName, value, strValue);
                        if (controlName.ToLower().Contains("btname")) this.CheckBlueTooth(controlName, value, strValue);
                    }
                }
            }
            catch (Exception e)
            {
                TaldezaController.Log.LogError(e, "Unable to Process Component Data {Data}", data);
            }
        }

        /// <summary>
        /// A name not yet cached is stored without an event. After that, only a change larger than
        /// 0.1 counts. With -10.0 cached, a reply of -10.05 is ignored and the cache keeps -10.0; a
        /// reply of -9.8 updates both maps and raises GainChanged.
        /// </summary>
        private void CheckGain(string controlName, double value, string strValue)
        {
            if (!this.Controls.ContainsKey(controlName))
            {
                this.Controls.Add(controlName, value);
                this.ControlsStrings[controlName] = strValue;
                return;
            }

            if (Math.Abs(this.Controls[controlName] - value) > 0.1)
            {
                this.Controls[controlName] = value;
                this.ControlsStrings[controlName] = strValue;
                this.GainChanged.Invoke(this, new GenericEventArgs(0, 0, controlName));
            }
        }

        private void CheckMute(string controlName, double value, string strValue)
        {
            // The text counts as muted unless it is exactly "unmuted", and the number counts as
            // muted when it is non-zero. Unlike gain, a new name does raise MuteChanged.
            var stringValue = strValue != "unmuted";
            var boolValue = Convert.ToBoolean(value);

            if (!this.Controls.ContainsKey(controlName))
            {
                this.Controls.Add(controlName, value);
                this.ControlsStrings[controlName] = stringValue.ToString();
                this.MuteChanged.Invoke(this, new GenericEventArgs(0, 0, controlName));
                return;
            }

            // Returns only when both forms match the cache. For example, with "True" and 1 cached,
            // a reply of "muted" with 1 is skipped, but "unmuted" with 0 updates the cache and
            // raises the event.
            if (this.ControlsStrings[controlName] == stringValue.ToString() && Convert.ToBoolean(this.Controls[controlName]) == boolValue)
                return;

            this.Controls[controlName] = value;
            this.ControlsStrings[controlName] = stringValue.ToString();
            this.MuteChanged.Invoke(this, new GenericEventArgs(0, 0, controlName));
        }

        private void CheckSelect(string controlName, double value, string strValue)
        {
            // Same rule as CheckGain: new names are stored silently, and only a difference above
            // 0.1 raises SourceChanged.
            if (!this.Controls.ContainsKey(controlName))
            {
                this.Controls.Add(controlName, value);
                this.ControlsStrings[controlName] = strValue;
                return;
            }

            if (Math.Abs(this.Controls[controlName] - value) > 0.1)
            {
                this.Controls[controlName] = value;
                this.ControlsStrings[controlName] = strValue;
                this.SourceChanged.Invoke(this, new GenericEventArgs(0, 0, controlName));
            }
        }

        private void CheckWall(string controlName, double value, string strValue)
        {
            if (!this.Controls.ContainsKey(controlName))
            {
                this.Controls.Add(controlName, value);
                this.ControlsStrings[controlName] = strValue;
                return;
            }

            // Compares only the text, so a numeric change with identical text is not stored and
            // raises nothing.
            if (this.ControlsStrings[controlName] == strValue)
                return;

            this.Controls[controlName] = value;
            this.ControlsStrings[controlName] = strValue;
            this.WallChanged.Invoke(this, new GenericEventArgs(0, 0, controlName));
        }

        private void CheckPhantom(string controlName, double value, string strValue)
        {
            if (!this.Controls.ContainsKey(controlName))
            {
                // A new name keeps the raw reply text rather than the "True"/"False" form used
                // later. A second "enabled" reply therefore compares "enabled" with "True" and
                // raises PhantomPowerChanged.
                this.Controls.Add(controlName, value);
                this.ControlsStrings[controlName] = strValue;
                return;
            }

            // The cache stores "True"/"False", so the reply is compared in that form.
            if (this.ControlsStrings[controlName] == (strValue == "enabled").ToString())
                return;

            this.Controls[controlName] = value;
            if (strValue == "enabled")
                this.ControlsStrings[controlName] = true.ToString();
            else
                this.ControlsStrings[controlName] = false.ToString();
            this.PhantomPowerChanged.Invoke(this, new GenericEventArgs(0, 0, controlName));
        }

        private void CheckToggle(string controlName, double value, string strValue)
        {
            // The event is raised before the cache is touched, on every reply including the first,
            // so handlers that read the maps see the previous value.
            this.ToggleChanged.Invoke(this, new GenericEventArgs(0, 0, controlName));
            if (!this.Controls.ContainsKey(controlName))
            {
                this.Controls.Add(controlName, value);
                this.ControlsStrings[controlName] = strValue;
                return;
            }

            if (this.ControlsStrings[controlName] == strValue)
                return;

            this.Controls[controlName] = value;
            this.ControlsStrings[controlName] = strValue;
        }

        private void CheckBlueTooth(string controlName, double value, string strValue)
        {
            // As in CheckToggle, the event fires first on every reply, before the cache changes.
            this.BluetoothChanged.Invoke(this, new GenericEventArgs(0, 0, controlName));
            if (!this.Controls.ContainsKey(controlName))
            {
                this.Controls.Add(controlName, value);
                this.ControlsStrings[controlName] = strValue;
                return;
            }

            if (this.ControlsStrings[controlName] == strValue)
                return;

            this.Controls[controlName] = value;
            this.ControlsStrings[controlName] = strValue;
        }

        /// <summary>
        /// Handles one control entry pushed through a change group, with rules that differ from
        /// Process. The matches are independent ifs, so one name can raise several events. Gain
        /// needs a difference above 1 rather than 0.1. The other categories fire on every update of
        /// a known name, whether or not the value changed, and names not yet cached raise nothing.
        /// </summary>
        private void ProcessChangeGroup(JToken j)
        {
            var controlName = j["Name"].Value<string>();
            var value = j["Value"].Value<double>();
            var strValue = j["String"].Value<string>();

            bool gain = false;
            bool mute = false;
            bool source = false;
            bool wall = false;
            bool phantom = false;
            bool toggle = false;
            bool bluetooth = false;

            if (this.Controls.ContainsKey(controlName))
            {
                if (controlName.ToLower().Contains("gain"))
                {
                    if (Math.Abs(Convert.ToDouble(this.Controls[controlName]) - value) > 1)
                        gain = true;
                }

                if (controlName.ToLower().Contains("mute")) mute = true;
                if (controlName.ToLower().Contains("select")) source = true;
                if (controlName.ToLower().Contains("wall")) wall = true;
                if (controlName.ToLower().Contains("phantom")) phantom = true;
                if (controlName.ToLower().Contains("toggle")) toggle = true;
                // Matches any name containing "bt", which is wider than the "btname" test in
                // Process.
                if (controlName.ToLower().Contains("bt")) bluetooth = true;


                // The cache is written before the events below fire, so handlers see the new
                // values.
                this.Controls[controlName] = value;
                this.ControlsStrings[controlName] = strValue;
            }
            else
            {
                this.Controls.Add(controlName, value);
                // A name added only by the string Set is already in ControlsStrings.
                this.ControlsStrings[controlName] = strValue;
            }


            if (gain) this.GainChanged.Invoke(this, new GenericEventArgs(0, 0, controlName));
            if (mute) this.MuteChanged.Invoke(this, new GenericEventArgs(0, 0, controlName));
            if (source) this.SourceChanged.Invoke(this, new GenericEventArgs(0, 0, controlName));
            if (wall) this.WallChanged.Invoke(this, new GenericEventArgs(0, 0, controlName));
            if (phantom) this.PhantomPowerChanged.Invoke(this, new GenericEventArgs(0, 0, controlName));
            if (toggle) this.ToggleChanged.Invoke(this, new GenericEventArgs(0, 0, controlName));
            if (bluetooth) this.BluetoothChanged.Invoke(this, new GenericEventArgs(0, 0, controlName));
        }
    }
}
