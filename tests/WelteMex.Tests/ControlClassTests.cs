using Serilog.Events;
using WelteMex.Component;
using WelteMex.Connection;
using WelteMex.Events;

namespace WelteMex.Tests;

/// <summary>
/// The static control classes against the stand-in core: each sets, reads back, and reports a
/// subscribed change through DataChanged.
/// </summary>
[Collection("core")]
public class ControlClassTests
{
    private readonly CoreFixture _fixture;

    public ControlClassTests(CoreFixture fixture)
    {
        _fixture = fixture;
    }

    /// <summary>
    /// Builds the DataChanged filter that most tests use; Value is compared exactly, so each
    /// expected number must be the one the core sends back, such as -3 for a gain set to -3.
    /// </summary>
    private static Func<ChangeGroupChange, bool> Is(string component, string name, double value) =>
        c => c.Component == component && c.Name == name && c.Value == value;

    [Fact]
    public async Task GainControls_set_get_and_report_changes()
    {
        // The name's case differs between the set and the get ("MAIN GAIN", "main gain"), so the
        // test expects name lookup to ignore case.
        await GainControls.SetGain("MAIN GAIN", -12.5, 0);
        Assert.Equal(-12.5, (await GainControls.GetGain("main gain")).Value);
        await GainControls.SetGainPercent("main gain", 0.5f, 0, 1);
        Assert.Equal(-40, (await GainControls.GetGain("main gain")).Value);
        await GainControls.SetMute("main gain", true);
        Assert.Equal(1, (await GainControls.GetMute("main gain")).Value);

        // Watching a control queues its current value for the next poll, so the old gain may be
        // reported first and the filter waits for -3 only. The expected component keeps the
        // design's own spelling, two spaces included, although the calls used "lobby gain".
        await Wait.ForChange(h => GainControls.DataChanged += h, h => GainControls.DataChanged -= h,
            Is("Lobby  Gain", "gain", -3), async () =>
            {
                GainControls.SubscribeToChanges("lobby gain");
                await GainControls.SetGain("lobby gain", -3, 0);
            });
    }

    [Fact]
    public async Task MixerControls_set_get_and_report_changes()
    {
        await MixerControls.SetInputGain("main mixer", 3, -10, 0);
        Assert.Equal(-10, (await MixerControls.GetInputGain("main mixer", 3)).Value);
        await MixerControls.SetOutputGain("main mixer", 2, -11, 0);
        Assert.Equal(-11, (await MixerControls.GetOutputGain("main mixer", 2)).Value);
        await MixerControls.SetInputMute("main mixer", 1, true);
        Assert.Equal(1, (await MixerControls.GetInputMute("main mixer", 1)).Value);
        await MixerControls.SetOutputMute("main mixer", 1, true);
        Assert.Equal(1, (await MixerControls.GetOutputMute("main mixer", 1)).Value);
        await MixerControls.SetCrosspointGain("main mixer", 2, 1, -5, 0);
        Assert.Equal(-5, (await MixerControls.GetCrosspointGain("main mixer", 2, 1)).Value);
        // These counts come back without await, from the design's Main Mixer with 3 inputs and 2
        // outputs.
        Assert.Equal(3, MixerControls.GetMaxInputs("Main Mixer"));
        Assert.Equal(2, MixerControls.GetMaxOutputs("Main Mixer"));

        await Wait.ForChange(h => MixerControls.DataChanged += h, h => MixerControls.DataChanged -= h,
            Is("Main Mixer", "output.1.mute", 0), async () =>
            {
                MixerControls.SubscribeToChanges("main mixer", 1, "output");
                await MixerControls.SetOutputMute("main mixer", 1, false);
            });
        await Wait.ForChange(h => MixerControls.DataChanged += h, h => MixerControls.DataChanged -= h,
            Is("Main Mixer", "input.3.output.2.gain", -6), async () =>
            {
                // Crosspoint names put the input first, so input 3 and output 2 give
                // input.3.output.2.gain.
                MixerControls.SubscribeToChanges("main mixer", 3, 2);
                await MixerControls.SetCrosspointGain("main mixer", 3, 2, -6, 0);
            });
    }

    [Fact]
    public async Task RouterControls_route_unmutes_and_selects_and_reports_changes()
    {
        await RouterControls.SetMute("main router", 2, true);
        Assert.Equal(1, (await RouterControls.GetMute("main router", 2)).Value);

        // Selecting input 3 for output 2 is expected to clear the mute set on that output just
        // before.
        await RouterControls.SetRoute("main router", 2, 3);

        Assert.Equal(3, (await RouterControls.GetRoute("main router", 2)).Value);
        // Wait.Until retries the check, because the unmute may land after the route call returns.
        await Wait.Until(() => RouterControls.GetMute("main router", 2).Result.Value == 0, "the output unmuted");
        await Wait.ForChange(h => RouterControls.DataChanged += h, h => RouterControls.DataChanged -= h,
            Is("Main Router", "select.1", 4), async () =>
            {
                RouterControls.SubscribeToChanges("main router", 1);
                await RouterControls.SetRoute("main router", 1, 4);
            });
    }

    [Fact]
    public async Task RoomCombinerControls_set_get_and_report_changes()
    {
        const string room = "room combiner";
        await RoomCombinerControls.SetWallState(room, 1, true);
        Assert.Equal(1, (await RoomCombinerControls.GetWallState(room, 1)).Value);
        await RoomCombinerControls.SetWallConfig(room, 2, "Split");
        Assert.Equal("Split", (await RoomCombinerControls.GetWallConfig(room, 2)).StringValue);
        // Lists one config control per wall, in wall order, matching the 2 walls asserted next.
        Assert.Equal(new[] { "wall.1.config", "wall.2.config" }, RoomCombinerControls.GetAllWallConfig(room).Select(r => r.ControlName));
        Assert.Equal(2, RoomCombinerControls.GetMaxWalls(room));
        await RoomCombinerControls.SetInputGain(room, 1, -1, 0);
        Assert.Equal(-1, (await RoomCombinerControls.GetInputGain(room, 1)).Value);
        await RoomCombinerControls.SetOutputGain(room, 1, -2, 0);
        Assert.Equal(-2, (await RoomCombinerControls.GetOutputGain(room, 1)).Value);
        await RoomCombinerControls.SetInputMute(room, 2, true);
        Assert.Equal(1, (await RoomCombinerControls.GetInputMute(room, 2)).Value);
        await RoomCombinerControls.SetOutputMute(room, 2, true);
        Assert.Equal(1, (await RoomCombinerControls.GetOutputMute(room, 2)).Value);
        await RoomCombinerControls.SetBgmInputGain(room, 1, -4, 0);
        Assert.Equal(-4, (await RoomCombinerControls.GetBgmInputGain(room, 1)).Value);
        await RoomCombinerControls.SetBgmInputMute(room, 1, true);
        Assert.Equal(1, (await RoomCombinerControls.GetBgmInputMute(room, 1)).Value);
        await RoomCombinerControls.SetBgmOutputGain(room, 2, -5, 0);
        Assert.Equal(-5, (await RoomCombinerControls.GetBgmOutputGain(room, 2)).Value);
        await RoomCombinerControls.SetBgmOutputMute(room, 2, true);
        Assert.Equal(1, (await RoomCombinerControls.GetBgmOutputMute(room, 2)).Value);
        // Only the control name is checked, because the combined status is read here and never
        // set.
        Assert.Equal("output.1.combined", (await RoomCombinerControls.GetCombinedStatus(room, 1)).ControlName);

        await Wait.ForChange(h => RoomCombinerControls.DataChanged += h, h => RoomCombinerControls.DataChanged -= h,
            c => c.Component == "Room Combiner" && c.Name == "wall.2.config" && c.String == "Joined", async () =>
            {
                RoomCombinerControls.SubscribeToWallChanges(room, 2);
                await RoomCombinerControls.SetWallConfig(room, 2, "Joined");
            });
        await Wait.ForChange(h => RoomCombinerControls.DataChanged += h, h => RoomCombinerControls.DataChanged -= h,
            Is("Room Combiner", "output.2.gain", -9), async () =>
            {
                RoomCombinerControls.SubscribeToChanges(room, 2, "Output");
                await RoomCombinerControls.SetOutputGain(room, 2, -9, 0);
            });
    }

    [Fact]
    public async Task SnapshotControls_press_and_release_triggers_set_the_ramp_and_report_changes()
    {
        // Each trigger is paired with the control it should pulse, and the name's last character
        // is the snapshot number, so "match.2" gives 2.
        foreach (var (trigger, control) in new (Func<string, double, Task<ControlResponse>>, string)[]
                 {
                     (SnapshotControls.TriggerLoad, "load.1"), (SnapshotControls.TriggerSave, "save.2"),
                     (SnapshotControls.TriggerLast, "last.1"), (SnapshotControls.TriggerMatch, "match.2")
                 })
        {
            // Taken before the trigger, so the wait can look for exactly two more Component.Set
            // requests, one for the press and one for the release.
            var sets = _fixture.Core.RequestCount("Component.Set");
            var released = await trigger("snapshots", double.Parse(control[^1..]));
            // The response returned is the release's, so its Value is 0.
            Assert.Equal((control, 0.0), (released.ControlName, released.Value));
            await Wait.Until(() => _fixture.Core.RequestCount("Component.Set") == sets + 2, "press and release");
            Assert.Equal(0, _fixture.Core.Design.Components.Single(c => c.Name == "Snapshots").Controls.Single(c => c.Name == control).Value);
        }

        await SnapshotControls.SetRampTime("snapshots", 5);
        Assert.Equal(5, _fixture.Core.Design.Components.Single(c => c.Name == "Snapshots").Controls.Single(c => c.Name == "ramp.time").Value);

        // No set is made here: watching a control queues its current value, so the first poll
        // alone satisfies the filter, which therefore ignores Value.
        await Wait.ForChange(h => SnapshotControls.DataChanged += h, h => SnapshotControls.DataChanged -= h,
            c => c.Component == "Snapshots" && c.Name == "load.2", () =>
            {
                SnapshotControls.SubscribeToChanges("snapshots", 2);
                return Task.CompletedTask;
            });
    }

    [Fact]
    public async Task MediaPlayerControls_list_select_play_stop_read_and_report_changes()
    {
        Assert.Equal(new[] { "intro.wav", "music/lobby.mp3" }, (await MediaPlayerControls.GetAllFiles("player")).StringsValue);
        // The set passes a path that starts with Audio/, yet the read-back expects only the file
        // name, lobby.mp3.
        await MediaPlayerControls.SetCurrentPlayingFile("player", "Audio/music/lobby.mp3");
        Assert.Equal("lobby.mp3", (await MediaPlayerControls.GetCurrentPlayingFile("player")).StringValue);
        // Play and Stop each come back with their own control name and Value 1.
        Assert.Equal(("play", 1.0), await Read(MediaPlayerControls.Play("player")));
        Assert.Equal(("stop", 1.0), await Read(MediaPlayerControls.Stop("player")));
        Assert.Equal("playing", (await MediaPlayerControls.GetPlayStatus("player")).ControlName);
        Assert.Equal("progress", (await MediaPlayerControls.GetProgress("player")).ControlName);
        Assert.Equal("remaining", (await MediaPlayerControls.GetRemaining("player")).ControlName);

        // As with the snapshots, subscribing alone brings the first report, with no set needed.
        await Wait.ForChange(h => MediaPlayerControls.DataChanged += h, h => MediaPlayerControls.DataChanged -= h,
            c => c.Component == "Player" && c.Name == "playing", () =>
            {
                MediaPlayerControls.SubscribeToChanges("player");
                return Task.CompletedTask;
            });
    }

    /// <summary>
    /// Awaits a response and keeps only its name and value, so that a whole tuple can be compared
    /// in one Assert.
    /// </summary>
    private static async Task<(string, double)> Read(Task<ControlResponse> response)
    {
        var r = await response;
        return (r.ControlName, r.Value);
    }

    [Fact]
    public async Task Toggle_and_custom_controls_set_get_and_report_changes()
    {
        const string custom = "custom controls";
        // The toggle, custom toggle and custom trigger classes all address the one Custom Controls
        // component by index; custom mute, like relay below, takes its value before its index.
        await ToggleControls.SetState(custom, 1, true);
        Assert.Equal(1, (await ToggleControls.GetState(custom, 1)).Value);
        await CustomToggleControls.SetState(custom, 2, true);
        Assert.Equal(1, (await CustomToggleControls.GetState(custom, 2)).Value);
        await CustomTriggerControls.SetState(custom, 1, true);
        Assert.Equal(1, (await CustomTriggerControls.GetState(custom, 1)).Value);
        await CustomMuteControls.SetMute(custom, true, 2);
        Assert.Equal(1, (await CustomMuteControls.GetMute(custom, 2)).Value);

        await Wait.ForChange(h => ToggleControls.DataChanged += h, h => ToggleControls.DataChanged -= h,
            Is("Custom Controls", "toggle.1", 0), async () =>
            {
                ToggleControls.SubscribeToChanges(custom, 1);
                await ToggleControls.SetState(custom, 1, false);
            });
        await Wait.ForChange(h => CustomToggleControls.DataChanged += h, h => CustomToggleControls.DataChanged -= h,
            Is("Custom Controls", "toggle.2", 0), async () =>
            {
                CustomToggleControls.SubscribeToChanges(custom, 2);
                await CustomToggleControls.SetState(custom, 2, false);
            });
        await Wait.ForChange(h => CustomTriggerControls.DataChanged += h, h => CustomTriggerControls.DataChanged -= h,
            Is("Custom Controls", "trigger.2", 1), async () =>
            {
                CustomTriggerControls.SubscribeToChanges(custom, 2);
                await CustomTriggerControls.SetState(custom, 2, true);
            });
        await Wait.ForChange(h => CustomMuteControls.DataChanged += h, h => CustomMuteControls.DataChanged -= h,
            Is("Custom Controls", "mute.1", 1), async () =>
            {
                CustomMuteControls.SubscribeToChanges(custom, 1);
                await CustomMuteControls.SetMute(custom, true, 1);
            });
    }

    [Fact]
    public async Task PhantomPowerControls_address_flex_cards_by_their_stagger_control()
    {
        await PhantomPowerControls.SetState("mic inputs", 1, true);
        Assert.Equal(1, (await PhantomPowerControls.GetState("mic inputs", 1)).Value);
        // On a flex card the state goes through the stagger control, and the set response reports
        // that control's name.
        var flex = await PhantomPowerControls.SetState("flex inputs", 2, true);
        Assert.Equal("channel.2.phantom.power.stagger", flex.ControlName);
        Assert.Equal(1, (await PhantomPowerControls.GetState("flex inputs", 2)).Value);

        await Wait.ForChange(h => PhantomPowerControls.DataChanged += h, h => PhantomPowerControls.DataChanged -= h,
            Is("Flex Inputs", "channel.1.phantom.power.stagger", 1), async () =>
            {
                PhantomPowerControls.SubscribeToChanges("flex inputs", 1);
                await PhantomPowerControls.SetState("flex inputs", 1, true);
            });
    }

    [Fact]
    public async Task RelayControls_set_get_and_report_changes()
    {
        await RelayControls.SetRelay("relays", true, 1);
        Assert.Equal(1, (await RelayControls.GetRelay("relays", 1)).Value);

        await Wait.ForChange(h => RelayControls.DataChanged += h, h => RelayControls.DataChanged -= h,
            Is("Relays", "relay.2", 1), async () =>
            {
                RelayControls.SubscribeToChanges("relays", 2);
                await RelayControls.SetRelay("relays", true, 2);
            });
    }

    [Fact]
    public async Task NamedControls_set_get_and_report_changes()
    {
        // Named controls are top-level design controls, addressed by name with no component.
        await NamedControls.SetAnalog("PageLevel", -20, 0);
        Assert.Equal(-20, (await NamedControls.Get("PageLevel")).Value);
        await NamedControls.SetAnalogPercent("PageLevel", 0.5f, 0);
        Assert.Equal(-40, (await NamedControls.Get("PageLevel")).Value);
        await NamedControls.SetBoolean("PageLevel", true);
        Assert.Equal(1, (await NamedControls.Get("PageLevel")).Value);
        await NamedControls.SetString("PageText", "Hello");
        Assert.Equal("Hello", (await NamedControls.Get("PageText")).StringValue);
        // Either get reads its reply in the shape of the request it sent.
        Assert.Equal("Hello", (await new CommunicationObject(_fixture.Cached).GetResponse("", "PageText")).StringValue);
        Assert.Equal("gain", (await new CommunicationObject(_fixture.Cached).GetControlResponse("Main Gain", "gain")).ControlName);

        var change = await Wait.ForChange(h => NamedControls.DataChanged += h, h => NamedControls.DataChanged -= h,
            c => c.Name == "PageText" && c.String == "Goodbye", async () =>
            {
                NamedControls.SubscribeToChanges("PageText");
                await NamedControls.SetString("PageText", "Goodbye");
            });
        Assert.Null(change.Component);
    }

    [Fact]
    public async Task Mistakes_fail_with_the_core_code_or_are_logged_and_sent_nowhere()
    {
        var component = await Assert.ThrowsAsync<InvalidOperationException>(() => GainControls.GetGain("No Such Gain"));
        Assert.StartsWith("Server Error Code 7 ", component.Message);
        var control = await Assert.ThrowsAsync<InvalidOperationException>(() => MixerControls.GetInputGain("main mixer", 9));
        Assert.StartsWith("Server Error Code 8 ", control.Message);
        var set = await Assert.ThrowsAsync<InvalidOperationException>(() => RelayControls.SetRelay("relays", true, 9));
        Assert.StartsWith("Server Error Code 8 ", set.Message);
        var named = await Assert.ThrowsAsync<InvalidOperationException>(() => NamedControls.Get("NoSuchControl"));
        Assert.StartsWith("Server Error Code 8 ", named.Message);

        // The lambda discards the call without awaiting it, so Record.Exception sees only a
        // synchronous throw; the unknown card must therefore fail locally, before any task or
        // request exists.
        Assert.IsType<KeyNotFoundException>(Record.Exception(() => { PhantomPowerControls.SetState("No Such Card", 1, true); }));

        var adds = _fixture.Core.RequestCount("ChangeGroup.AddComponentControl");
        GainControls.SubscribeToChanges("No Such Gain");
        Assert.Contains(LogSink.Events, e => e.Level == LogEventLevel.Error && e.RenderMessage().Contains("No Such Gain"));
        await Task.Delay(500);
        Assert.Equal(adds, _fixture.Core.RequestCount("ChangeGroup.AddComponentControl"));
    }
}
