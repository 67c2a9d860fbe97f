using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using WelteMex.Connection;
using WelteMex.Events;
using WelteMex.Helpers;
using WelteMex.JRPC;
using WelteMex.Methods;
using WelteMex.Models;
using Newtonsoft.Json;
using Serilog;

namespace WelteMex.ChangeGroup
{
    /// <summary>
    /// Quick way to return updated controls from the core
    /// Once you have created an instance with the controls you would like to watch
    /// Just use the "GetResponseAction()" to direct communication to an action to generate updated information
    /// NOTE: only one change group should be used at a time
    /// </summary>
    internal class ChangeGroupControl : IDisposable
    {
        /// <summary>
        /// Event to handle change group response
        /// Connect to this to get a response from the change group
        /// Return data which is a list of the changes that have occurred
        /// </summary>
        public event EventHandler<ChangeGroupChange>? ChangeGroupResponse;
        /// <summary>
        /// Unique ID generated with this change group
        /// </summary>
        public string Id { get; }

        /// <summary>
        /// Create a new instance of the ChangeGroupControl class
        /// This will be the initial startup for the Change Group methods
        /// You will then be able to add and manage what controls are in this change group collection
        /// </summary>
        public ChangeGroupControl(TaldezaController core)
        {
            // The constructor attaches to core.CoreEvent immediately, so a null core throws here.
            // Destroy is what detaches this handler again.
            _log = Log.ForContext<ChangeGroupControl>();
            // Incoming core data is matched to this group by searching for this Id in its text.
            Id = JrpcHelpers.NewId();
            Core = core;
            ActiveControls = new ();
            ActiveNamedControls = new ();

            Core.CoreEvent += TcpConnectionOnCoreEvent;
        }
        private TaldezaController Core { get; set; }
        /// <summary>
        /// This is the list of current active controls being used
        /// String is the component name
        /// List is the list of controls of find on that component
        /// </summary>
        private Dictionary<string, List<ChangeGroupControlsName>> ActiveControls { get; set; }
        
        /// <summary>
        /// This is the list of current active named controls being used
        /// String is the name of the named controls
        /// </summary>
        private List<string> ActiveNamedControls { get; set; }

        public async Task AddComponentGroup(string componentName, List<ChangeGroupControlsName> controls)
        {
            // Controls are appended for a known component, duplicates included. For a new
            // component the caller's list is stored by reference, so later edits to that list
            // change what RegenerateChangeGroup resends.
            if (ActiveControls.ContainsKey(componentName))
            {
                ActiveControls[componentName].AddRange(controls);
            }
            else
            {
                ActiveControls.Add(componentName, controls);
            }
            var id = JrpcHelpers.NewId();
            // Only the newly passed controls are sent. Earlier ones for the same component are
            // already registered on the core.
            await Core.ProxyToCore(this, new SendDataMessage(id, null,
                JrpcHelpers.GetRequestString(id, "ChangeGroup.AddComponentControl",
                    new CgIdComponent<string,
                        CgControl<string, List<ChangeGroupControlsName>>>(Id,
                        new CgControl<string, List<ChangeGroupControlsName>>(componentName, controls)))));
        }

        /// <summary>
        /// Add named controls to change group and get the responses from them
        /// </summary>
        /// <param name="componentName"></param>
        public async Task AddControlsGroup(string componentName)
        {
            // A named control that is already tracked is skipped, so adding the same name twice
            // sends one request.
            if (ActiveNamedControls.Contains(componentName))
            {
                return;
            }
            ActiveNamedControls.Add(componentName);
            var id = JrpcHelpers.NewId();
            await Core.ProxyToCore(this, new SendDataMessage(id, null,
                JrpcHelpers.GetRequestString(id, "ChangeGroup.AddControl",
                    new CgId<string, string[]>(Id, new[]{componentName}))));
        }

        /// <summary>
        /// Should one need to send a new add command to regenerate a change group
        /// This should be used
        /// </summary>
        public async Task RegenerateChangeGroup()
        {
            _log.Information("Attempting to Recreate Change Group {Id}", Id);
            foreach (var activeControl in ActiveControls)
            {
                // Each component's stored controls are resent in ChunkBy(140) batches, one
                // AddComponentControl request per batch.
                var smlst = activeControl.Value.ChunkBy(140);
                foreach (var ctrls in smlst)
                {
                    var id = JrpcHelpers.NewId();
                    await Core.ProxyToCore(this, new SendDataMessage(id, null,
                        JrpcHelpers.GetRequestString(id, "ChangeGroup.AddComponentControl",
                            new CgIdComponent<string,
                                CgControl<string, List<ChangeGroupControlsName>>>(Id,
                                new CgControl<string, List<ChangeGroupControlsName>>(activeControl.Key, ctrls)))));
                }
            }
            // Auto polling is restarted at 2 seconds once all batches are sent.
            await AutoPoll(2);
        }

        /// <summary>
        /// Get the response from the change group using an action
        /// </summary>
        /// <returns></returns>
        public Action<string> GetResponseAction()
        {
            return PollResponse;
        }
        
        public async Task RemoveComponentGroup(string componentName, List<ChangeGroupControlsName> controls)
        {
            var id = JrpcHelpers.NewId();
            await Core.ProxyToCore(this, new SendDataMessage(id, null, JrpcHelpers.GetRequestString(id, "ChangeGroup.Remove",
                new CgIdComponent<string, CgControl<string, List<ChangeGroupControlsName>>>(Id,
                    new CgControl<string, List<ChangeGroupControlsName>>(componentName, controls)))));
        }

        /// <summary>
        /// Poll the change group for data information
        /// This can be called automatically and then only occur based on auto poll values
        /// Or can be called manually
        /// </summary>
        public async Task Poll()
        {
            var id = JrpcHelpers.NewId();
            // PollResponse is passed as the reply callback, so a manual poll raises the same
            // events as an auto poll.
            await Core.ProxyToCore(this, new SendDataMessage(id, PollResponse,
                JrpcHelpers.GetRequestString(id, "ChangeGroup.Poll", new CgId<string>(Id))));
        }

        /// <summary>
        /// Delete a change group command
        /// Use this to delete a change group and disconnect the event
        /// </summary>
        public async Task Destroy()
        {
            var id = JrpcHelpers.NewId();
            await Core.ProxyToCore(this,
                new SendDataMessage(id, null,
                    JrpcHelpers.GetRequestString(id, "ChangeGroup.Destroy", new CgId<string>(Id))));

            // The handler is detached only after the destroy request has been awaited.
            Core.CoreEvent -= TcpConnectionOnCoreEvent;
        }

        /// <summary>
        /// This method will have the same affect and clear if there were unknown values being used
        /// Clear effects any added controls that the change group no longer watches
        /// Invalidate forces a Change Group response, to be the complete group of Controls instead of only those
        /// Controls that have changed since the last response.To reduce bandwidth utilization, the Change Group request
        /// only the names of the Controls that have changed since the last response. Until Control values have changed,
        /// nothing will be send from the Core to the client software. Using this method, you can change this behavior.
        /// </summary>
        public async Task Invalidate()
        {
            var id = JrpcHelpers.NewId();
            await Core.ProxyToCore(this, new SendDataMessage(id, null,
                JrpcHelpers.GetRequestString(id, "ChangeGroup.Invalidate", new CgId<string>(Id))));
        }

        /// <summary>
        /// Clears all of the changes. All Control values that had been changed are forgotten by the Change Group manager.
        /// </summary>
        public async Task Clear()
        {
            var id = JrpcHelpers.NewId();
            await Core.ProxyToCore(this, new SendDataMessage(id, null,
                JrpcHelpers.GetRequestString(id, "ChangeGroup.Clear", new CgId<string>(Id))));
        }
        
        /// <summary>
        /// Counts components, not individual controls.
        /// </summary>
        public int GetActiveControlsCount()
        {
            return ActiveControls.Count;
        }
        
        /// <summary>
        /// Set the early poll time needed before asking for updated information
        /// This will initiate the change group to await updated information
        /// </summary>
        /// <param name="seconds"></param>
        public async Task AutoPoll(int seconds)
        {
            // The rate is in whole seconds and is sent with this group's Id.
            var id = JrpcHelpers.NewId();
            await Core.ProxyToCore(this, new SendDataMessage(id, null,
                JrpcHelpers.GetRequestString(id, "ChangeGroup.AutoPoll", new CgIdRate<string, int>(Id, seconds))));
        }
        
        /// <summary>
        /// When polling gains a response we will need to process the visited results
        /// Or handle data from the auto poll
        /// </summary>
        /// <param name="data"></param>
        private void PollResponse(string data)
        {
            try
            {
                _log.Debug("Poll Response {Data}", data);
                var gpd = JsonConvert.DeserializeObject<ChangeGroupResponse>(data);
                // A response with no Changes raises no events.
                if (gpd!.@params.Changes == null)
                {
                    return;
                }
                foreach (var change in gpd.@params.Changes)
                {
                    ChangeGroupResponse?.Invoke(this, change);
                }
            }
            catch (Exception e)
            {
                _log.Error(e, "Unable to process change group data {Data}", data);
                // Errors are logged and then rethrown, so they reach whoever invoked the callback
                // or raised CoreEvent.
                throw;
            }
        }
        
        /// <summary>
        /// Follow the incoming data
        /// </summary>
        private void TcpConnectionOnCoreEvent(object? sender, CommEventArgs e)
        {
            try
            {
                // Any core message that contains this Id is treated as a change group result. This
                // is how auto poll data arrives without a request callback.
                if (e.Data.Contains(Id)) PollResponse(e.Data);
            }
            catch (Exception ee)
            {
                _log.Error(ee, "Unable to call change group process");
                throw;
            }
        }
        
        private readonly ILogger _log;

#pragma warning disable 1591
        /// <summary>
        /// Dispose releases nothing. Use Destroy to remove the group on the core and detach from
        /// CoreEvent.
        /// </summary>
        public void Dispose()
        {
        }
#pragma warning restore 1591
    }

    /// <summary>
    /// <see cref="ChangeGroupControl"/>
    /// <see cref="ChangeGroupControlsName"/>
    /// </summary>
    internal class ChangeGroupControlsName
    {
        /// <summary>
        /// Name of the control being called
        /// </summary>
        public string Name { get; set; }
    }
}
