using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using Newtonsoft.Json.Linq;
using StandIn;
using WelteMex.ChangeGroup;
using WelteMex.Component;
using WelteMex.Connection;
using WelteMex.Events;
using WelteMex.JRPC;
using WelteMex.Models;

namespace WelteMex.Tests;

/// <summary>
/// What the controller does: connecting, generating, several cores, status, closing, connection
/// events and the reply when no core is connected.
/// </summary>
[Collection("core")]
public class ControllerTests
{
    private readonly CoreFixture _fixture;

    public ControllerTests(CoreFixture fixture)
    {
        _fixture = fixture;
    }

    [Fact]
    public void ConnectAndGenerateControls_asks_the_core_registers_the_components_and_writes_the_cache()
    {
        // The fixture reads the GetComponents count right after Generated finishes, so a count of
        // 1 means generation asked the core exactly once.
        Assert.Equal(1, _fixture.GetComponentsByGenerated);
        var file = JObject.Parse(File.ReadAllText(Path.Combine(_fixture.Folder, "Components-StandIn01.json")));
        Assert.Equal(13, ((JArray)file["result"]).Count);
        // The key is the lower-cased name, while the stored value keeps the name as the core
        // spells it, double space included.
        Assert.Equal("Lobby  Gain", GainControls.ComponentNames["lobby gain"]);
        Assert.Equal(10, GainControls.MinMaxGains["lobby gain"].MaxLevel);
        Assert.Equal(-60, GainControls.MinMaxGains["lobby gain"].MinLevel);
    }

    [Fact]
    public void ConnectAndGenerateControls_takes_the_components_from_an_existing_cache_file()
    {
        // This count is the difference in requests taken across building Cached, so zero means
        // Cached read the file and never asked the core.
        Assert.Equal(0, _fixture.GetComponentsByCached);
        // This relay exists only in the cache file the fixture wrote, so finding it proves
        // registration came from the file.
        Assert.Equal("Cached  Relay", RelayControls.ComponentNames["cached relay"]);
    }

    [Fact]
    public void GenerateComponents_registers_each_component_by_its_type()
    {
        Assert.Equal(3, MixerControls.MaxInputs["main mixer"]);
        Assert.Equal(2, MixerControls.MaxOutputs["main mixer"]);
        Assert.Equal(2, RoomCombinerControls.MaxWalls["room combiner"]);
        Assert.True(PhantomPowerControls.ComponentIsFlex["flex inputs"]);
        Assert.False(PhantomPowerControls.ComponentIsFlex["mic inputs"]);
        // The one "custom controls" component is registered in all five custom-related classes
        // under the same display name.
        foreach (var names in new[]
                 {
                     ToggleControls.ComponentNames, CustomGainControls.ComponentNames, CustomMuteControls.ComponentNames,
                     CustomToggleControls.ComponentNames, CustomTriggerControls.ComponentNames
                 })
            Assert.Equal("Custom Controls", names["custom controls"]);
        Assert.Equal("Bluetooth", BluetoothControls.ComponentNames["bluetooth"]);
        Assert.Equal("Main Router", RouterControls.ComponentNames["main router"]);
        Assert.Equal("Snapshots", SnapshotControls.ComponentNames["snapshots"]);
        Assert.Equal("Player", MediaPlayerControls.ComponentNames["player"]);
        Assert.Equal("Relays", RelayControls.ComponentNames["relays"]);
        // None of these three classes registers the "level meter" component.
        foreach (var names in new[] { GainControls.ComponentNames, RelayControls.ComponentNames, ToggleControls.ComponentNames })
            Assert.DoesNotContain("level meter", names.Keys);
    }

    [Fact]
    public async Task Several_cores_get_one_connection_each_and_a_command_goes_out_on_each()
    {
        // The '|' separates two core addresses, and the controller keeps one connection for each.
        using var controller = new TaldezaController("127.0.0.1|127.0.0.2");
        controller.ConnectOnly();
        await Wait.Until(() => controller.GetConnectedCores() == 2, "both cores");
        // Baselines are taken after both cores connect, so the later counts reflect only the
        // proxied command.
        var (first, second) = (_fixture.Core.RequestCount("StatusGet"), _fixture.Second.RequestCount("StatusGet"));
        var replies = new ConcurrentQueue<string>();
        var id = JrpcHelpers.NewId();

        // Both connections get the same request, and each reply goes to the callback, so two
        // replies with the caller's id are expected.
        await controller.ProxyToCore(this, new SendDataMessage(id, replies.Enqueue, JrpcHelpers.GetRequestString(id, "StatusGet", new { })));

        await Wait.Until(() => replies.Count == 2, "a reply from each core");
        Assert.All(replies, reply => Assert.Equal(id, (string)JObject.Parse(reply)["id"]));
        Assert.Equal(first + 1, _fixture.Core.RequestCount("StatusGet"));
        Assert.Equal(second + 1, _fixture.Second.RequestCount("StatusGet"));

        // One core going away leaves the controller connected through the other.
        var lost = 0;
        controller.ConnectionLost += (sender, e) => Interlocked.Increment(ref lost);
        _fixture.Second.Stop();
        try
        {
            await Wait.Until(() => controller.GetConnectedCores() == 1, "one core left");
            // The pause gives a late ConnectionLost time to fire before checking that none did.
            await Task.Delay(200);
            Assert.True(controller.Connected);
            Assert.Equal(0, lost);
        }
        finally
        {
            _fixture.Second.Start();
        }
    }

    [Fact]
    public async Task ConnectOnly_does_not_generate_and_registers_the_change_groups_again()
    {
        // Subscribing "Main Gain" and waiting for its first change makes sure a change group
        // holding a control exists before the new controller connects.
        await Wait.ForChange(h => GainControls.DataChanged += h, h => GainControls.DataChanged -= h,
            c => c.Component == "Main Gain", () =>
            {
                GainControls.SubscribeToChanges("Main Gain");
                return Task.CompletedTask;
            });
        var added = _fixture.Core.RequestCount("ChangeGroup.AddComponentControl");
        using var controller = new TaldezaController("127.0.0.2");

        controller.ConnectOnly();

        await Wait.Until(() => _fixture.Core.RequestCount("ChangeGroup.AddComponentControl") > added, "the change group added again");
        Assert.Equal(0, _fixture.Second.RequestCount("Component.GetComponents"));
    }

    [Fact]
    public async Task GetCoreStatus_takes_the_design_from_the_StatusGet_reply()
    {
        using var controller = new TaldezaController("127.0.0.2");
        controller.ConnectOnly();
        await Wait.Until(() => controller.GetConnectedCores() == 1, "the core");
        var design = _fixture.Second.Design;
        var (name, code) = (design.DesignName, design.DesignCode);
        try
        {
            (design.DesignName, design.DesignCode) = ("Renamed Design", "Renamed01");

            // The StatusGet reply is handled asynchronously, so the new values are polled for
            // rather than read at once.
            controller.GetCoreStatus();

            await Wait.Until(() => Private(controller, "DesignName") == "Renamed Design", "the new design name");
            Assert.Equal("Renamed01", Private(controller, "DesignCode"));
        }
        finally
        {
            (design.DesignName, design.DesignCode) = (name, code);
        }
    }

    /// <summary>
    /// DesignName and DesignCode are non-public instance properties, so they are read through
    /// reflection.
    /// </summary>
    private static string Private(TaldezaController controller, string property) =>
        (string)typeof(TaldezaController).GetProperty(property, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(controller);

    [Fact]
    public async Task Disconnect_and_Dispose_close_the_connections_and_no_reconnect_follows()
    {
        // Runs the same checks once with Disconnect and once with Dispose.
        foreach (var close in new Action<TaldezaController>[] { c => c.Disconnect(), c => c.Dispose() })
        {
            using var controller = new TaldezaController("127.0.0.2");
            // With a 100 ms retry, any reconnect after closing would happen well within the
            // one-second pause below.
            Wait.SetReconnectDelay(controller, TimeSpan.FromMilliseconds(100));
            var restored = 0;
            controller.ConnectionRestored += (sender, e) => Interlocked.Increment(ref restored);
            controller.ConnectOnly();
            await Wait.Until(() => controller.GetConnectedCores() == 1, "the core");

            close(controller);

            await Wait.Until(() => controller.GetConnectedCores() == 0, "the connection closed");
            await Task.Delay(1000);
            Assert.Equal(0, controller.GetConnectedCores());
            // The single ConnectionRestored comes from the first connect. A second one would mean
            // the closed controller reconnected.
            Assert.Equal(1, restored);
        }
    }

    [Fact]
    public async Task When_the_core_goes_away_and_comes_back_the_change_groups_are_registered_again()
    {
        // TrySetResult lets repeated loss or restore events pass without throwing.
        var lost = new TaskCompletionSource();
        var restored = new TaskCompletionSource();
        EventHandler<EventArgs> onLost = (sender, e) => lost.TrySetResult();
        EventHandler<EventArgs> onRestored = (sender, e) => restored.TrySetResult();
        // This is the fixture's shared controller, so the handlers are removed in finally to keep
        // them out of later tests.
        var controller = _fixture.Generated;
        // Records whether Core is down, so finally restarts it only when needed.
        var stopped = false;
        controller.ConnectionLost += onLost;
        try
        {
            GainControls.SubscribeToChanges("Main Gain");
            _fixture.Core.Stop();
            stopped = true;
            await lost.Task.WaitAsync(Wait.Bound);
            await Wait.Until(() => _fixture.Cached.GetConnectedCores() + controller.GetConnectedCores() == 0, "both controllers lost");
            Assert.False(controller.Connected);

            // While no core is connected, a get answers at once instead of after 30 s.
            var watch = Stopwatch.StartNew();
            await Assert.ThrowsAnyAsync<Exception>(() => GainControls.GetGain("Main Gain"));
            // Ten seconds is well under the 30 s a get would otherwise wait.
            Assert.True(watch.Elapsed < TimeSpan.FromSeconds(10));

            // Attached only after the loss, so only the reconnect can complete this task.
            controller.ConnectionRestored += onRestored;
            _fixture.Core.Start();
            stopped = false;
            await restored.Task.WaitAsync(Wait.Bound);
            await Wait.Until(() => _fixture.Cached.GetConnectedCores() + controller.GetConnectedCores() == 2, "both controllers back");
            Assert.True(controller.Connected);

            // A change to -7 arriving through the change group shows the group was registered
            // again on the new connection.
            await Wait.ForChange(h => GainControls.DataChanged += h, h => GainControls.DataChanged -= h,
                c => c.Component == "Main Gain" && c.Name == "gain" && c.Value == -7,
                () => GainControls.SetGain("Main Gain", -7, 0));
        }
        finally
        {
            controller.ConnectionLost -= onLost;
            controller.ConnectionRestored -= onRestored;
            if (stopped) _fixture.Core.Start();
        }
    }

    [Fact]
    public async Task A_connection_lost_before_the_first_EngineStatus_still_generates_once_it_is_back()
    {
        // A bare listener takes the address first, so the controller's first connection reaches a
        // socket that never sends EngineStatus.
        var listener = new TcpListener(IPAddress.Parse("127.0.0.4"), StandInCore.Port);
        listener.Start();
        // Uses the same address and port as the listener, so it is started only after the listener
        // stops.
        using var core = new StandInCore("127.0.0.4");
        // A fresh empty folder holds no cache file, so generating has to ask the core.
        using var controller = new TaldezaController("127.0.0.4") { ComponentsFileLocation = Directory.CreateTempSubdirectory("weltemex-late").FullName };
        Wait.SetReconnectDelay(controller, TimeSpan.FromMilliseconds(200));
        var (lost, generated) = (new TaskCompletionSource(), new TaskCompletionSource());
        controller.ConnectionLost += (sender, e) => lost.TrySetResult();
        controller.ComponentsGenerated += (sender, e) => generated.TrySetResult();
        // Restored in finally, so the fixture controllers' value is back for later tests.
        var namedControlsCore = NamedControls.Core;
        try
        {
            // This returns before generating; completion is signalled by ComponentsGenerated.
            await controller.ConnectAndGenerateControls();
            // The first connection closes before any EngineStatus; then the core is there.
            (await listener.AcceptTcpClientAsync()).Dispose();
            listener.Stop();
            await lost.Task.WaitAsync(Wait.Bound);
            core.Start();

            await generated.Task.WaitAsync(Wait.Bound);
        }
        finally
        {
            // Also covers a failure before the earlier Stop was reached.
            listener.Stop();
            NamedControls.Core = namedControlsCore;
        }
    }

    [Fact]
    public async Task With_no_core_connected_ProxyToCore_answers_at_once_with_an_empty_reply()
    {
        using var controller = new TaldezaController("127.0.0.3");
        string reply = null;
        var id = JrpcHelpers.NewId();

        await controller.ProxyToCore(this, new SendDataMessage(id, r => reply = r, JrpcHelpers.GetRequestString(id, "StatusGet", new { })));

        Assert.Equal(string.Empty, reply);
    }

    [Fact]
    public async Task A_connection_hands_replies_to_their_command_by_id_and_notifications_to_CoreEvent()
    {
        using var controller = new TaldezaController("127.0.0.3");
        var aggregator = new EventAggregator();
        // Built by hand with its own aggregator; the controller only takes the role of owner.
        var connection = new TcpConnections("127.0.0.2", controller, aggregator);
        var events = new ConcurrentQueue<(object Sender, string Data)>();
        connection.CoreEvent += (sender, e) => events.Enqueue((sender, e.Data));
        await connection.Configure();
        try
        {
            // Commands handed to the aggregator go out only while the connection is active.
            var statusGets = _fixture.Second.RequestCount("StatusGet");
            var early = JrpcHelpers.NewId();
            // Published before Connect. The count check at the end, which expects only one more
            // StatusGet, shows this command was not sent.
            aggregator.Publish(new InterCoreCommunication(new SendDataMessage(early, null, JrpcHelpers.GetRequestString(early, "StatusGet", new { }))));
            await connection.Connect();
            await Wait.Until(() => events.Any(e => e.Data.Contains("EngineStatus")), "EngineStatus");
            // Notifications are raised with the connection itself as sender.
            Assert.Same(connection, events.First().Sender);

            var replies = new ConcurrentQueue<string>();
            var ok = JrpcHelpers.NewId();
            var failed = JrpcHelpers.NewId();
            aggregator.Publish(new InterCoreCommunication(new SendDataMessage(ok, replies.Enqueue, JrpcHelpers.GetRequestString(ok, "StatusGet", new { }))));
            await connection.SendData(failed, replies.Enqueue, JrpcHelpers.GetRequestString(failed, "Component.Get", new { Name = "No Such" }));

            await Wait.Until(() => replies.Count == 2, "both replies");
            Assert.Contains(replies, r => (string)JObject.Parse(r)["id"] == ok && JObject.Parse(r)["result"] != null);
            Assert.Contains(replies, r => (string)JObject.Parse(r)["id"] == failed && (int)JObject.Parse(r)["error"]!["code"] == 7);
            // Only the EngineStatus notification reaches CoreEvent; replies go to their callbacks
            // instead.
            Assert.Single(events);
            Assert.Equal(statusGets + 1, _fixture.Second.RequestCount("StatusGet"));
        }
        finally
        {
            connection.Dispose();
        }
    }

    [Fact]
    public void A_change_group_raises_one_change_per_entry_and_none_for_a_poll_without_changes()
    {
        // A new group on the Generated controller, fed hand-written poll messages through its
        // response action.
        var group = new ChangeGroupControl(_fixture.Generated);
        var changes = new List<ChangeGroupChange>();
        group.ChangeGroupResponse += (sender, e) => changes.Add(e);

        // A poll with no Changes array raises nothing.
        group.GetResponseAction()($"{{\"jsonrpc\":\"2.0\",\"method\":\"ChangeGroup.Poll\",\"params\":{{\"Id\":\"{group.Id}\"}}}}");
        Assert.Empty(changes);

        // The second entry has no Component, so its change must carry a null Component.
        group.GetResponseAction()($"{{\"jsonrpc\":\"2.0\",\"method\":\"ChangeGroup.Poll\",\"params\":{{\"Id\":\"{group.Id}\",\"Changes\":[" +
                                  "{\"Component\":\"A\",\"Name\":\"gain\",\"Value\":-3,\"String\":\"-3\"},{\"Name\":\"Text\",\"Value\":0,\"String\":\"x\"}]}}");
        Assert.Equal(new[] { "gain", "Text" }, changes.Select(c => c.Name));
        Assert.Equal(-3, changes[0].Value);
        Assert.Null(changes[1].Component);
    }

    [Fact]
    public async Task A_change_group_is_registered_again_in_batches_of_140_controls()
    {
        var group = new ChangeGroupControl(_fixture.Generated);
        // 141 controls alternating gain and mute, one more than a batch holds.
        var controls = Enumerable.Range(0, 141).Select(i => new ChangeGroupControlsName { Name = i % 2 == 0 ? "gain" : "mute" }).ToList();
        var adds = _fixture.Core.RequestCount("ChangeGroup.AddComponentControl");
        // The first add goes out as a single request whatever its size, so the count rises by one.
        await group.AddComponentGroup("Main Gain", controls);
        await Wait.Until(() => _fixture.Core.RequestCount("ChangeGroup.AddComponentControl") == adds + 1, "the add");

        // Re-registering splits the 141 controls into 140 plus 1, which makes two requests and
        // brings the total to adds + 3.
        await group.RegenerateChangeGroup();

        await Wait.Until(() => _fixture.Core.RequestCount("ChangeGroup.AddComponentControl") == adds + 3, "two batches");
    }
}
