// One short caller of the library: it connects to the core at the address given (default
// 127.0.0.1), generates the controls, sets one gain, reads it back, prints the DataChanged that
// its subscription brings, and disconnects.
using WelteMex;
using WelteMex.Component;
using WelteMex.Events;

var address = args.Length > 0 ? args[0] : "127.0.0.1";
// CreateDirectory also returns a folder that already exists, so each run reuses the same temp
// folder, and FullName gives its absolute path.
var folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "weltemex-example")).FullName;
using var controller = new TaldezaController(address) { ComponentsFileLocation = folder };
// The ComponentsGenerated handler completes this; TrySetResult keeps a second raise of the event
// from throwing.
var generated = new TaskCompletionSource();
controller.ComponentsGenerated += (sender, e) => generated.TrySetResult();

await controller.ConnectAndGenerateControls();
// The controls are ready only when the event fires, not when the connect call returns; WaitAsync
// throws TimeoutException if 30 seconds pass first.
await generated.Task.WaitAsync(TimeSpan.FromSeconds(30));

// Prints each class's generated names in quotes; a class with no components prints its name and
// nothing after the colon.
foreach (var (name, names) in new[]
         {
             ("GainControls", GainControls.ComponentNames), ("MixerControls", MixerControls.ComponentNames),
             ("RouterControls", RouterControls.ComponentNames), ("RoomCombinerControls", RoomCombinerControls.ComponentNames),
             ("SnapshotControls", SnapshotControls.ComponentNames), ("MediaPlayerControls", MediaPlayerControls.ComponentNames),
             ("ToggleControls", ToggleControls.ComponentNames), ("CustomGainControls", CustomGainControls.ComponentNames),
             ("CustomMuteControls", CustomMuteControls.ComponentNames), ("CustomToggleControls", CustomToggleControls.ComponentNames),
             ("CustomTriggerControls", CustomTriggerControls.ComponentNames), ("PhantomPowerControls", PhantomPowerControls.ComponentNames),
             ("RelayControls", RelayControls.ComponentNames), ("BluetoothControls", BluetoothControls.ComponentNames),
         })
    Console.WriteLine($"{name}: {string.Join(", ", names.Values.Select(v => $"\"{v}\""))}");

// First throws if no gain component was generated; the key is what the gain calls take, and the
// value is compared with each change's Component.
var gain = GainControls.ComponentNames.First();
var changed = new TaskCompletionSource<ChangeGroupChange>();
// Hooked before SubscribeToChanges so that a report arriving at once is not missed; TrySetResult
// ignores later matches.
GainControls.DataChanged += (sender, e) =>
{
    if (e.Component == gain.Value && e.Name == "gain") changed.TrySetResult(e);
};

await GainControls.SetGain(gain.Key, -12, 0);
Console.WriteLine($"Set \"{gain.Value}\" gain to -12, read back {(await GainControls.GetGain(gain.Key)).Value}");

// The subscription is not awaited: the change reaches DataChanged later, so the wait below bounds
// it at 30 seconds.
GainControls.SubscribeToChanges(gain.Key);
var change = await changed.Task.WaitAsync(TimeSpan.FromSeconds(30));
Console.WriteLine($"DataChanged: \"{change.Component}\" {change.Name} = {change.Value} ({change.String})");

controller.Disconnect();
