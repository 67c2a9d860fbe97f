using System.Collections.Concurrent;
using System.Reflection;
using System.Runtime.CompilerServices;
using Newtonsoft.Json.Linq;
using Serilog;
using Serilog.Core;
using Serilog.Events;
using StandIn;
using WelteMex;
using WelteMex.Events;
using WelteMex.Interfaces;

namespace WelteMex.Tests;

/// <summary>
/// The control classes are static, so the whole run shares the controllers made here: one that
/// generates from the core, then one that generates from a cache file, both on the stand-in core
/// at 127.0.0.1. A second stand-in core listens on 127.0.0.2.
/// </summary>
public sealed class CoreFixture : IDisposable
{
    public StandInCore Core { get; } = new("127.0.0.1");
    public StandInCore Second { get; } = new("127.0.0.2");
    public string Folder { get; } = Directory.CreateTempSubdirectory("weltemex").FullName;
    public string CacheFolder { get; } = Directory.CreateTempSubdirectory("weltemex-cache").FullName;
    public TaldezaController Generated { get; }
    public TaldezaController Cached { get; }
    public int GetComponentsByGenerated { get; }
    public int GetComponentsByCached { get; }

    public CoreFixture()
    {
        Core.Start();
        Second.Start();
        Generated = Generate(Folder);
        GetComponentsByGenerated = Core.RequestCount("Component.GetComponents");

        // The cache holds what the core sent, and one relay that only the file names.
        var file = Path.Combine(Folder, "Components-StandIn01.json");
        var cache = Wait.Until(() => TryParse(file), "the components file").GetAwaiter().GetResult();
        ((JArray)cache["result"]).Add(new JObject { ["Name"] = "Cached  Relay", ["Type"] = "lcqln_relay_out", ["Properties"] = new JArray() });
        File.WriteAllText(Path.Combine(CacheFolder, "Components-StandIn01.json"), cache.ToString());
        Cached = Generate(CacheFolder);
        GetComponentsByCached = Core.RequestCount("Component.GetComponents") - GetComponentsByGenerated;
    }

    private static JObject TryParse(string file)
    {
        try
        {
            return File.Exists(file) ? JObject.Parse(File.ReadAllText(file)) : null;
        }
        catch (Exception)
        {
            return null;
        }
    }

    private static TaldezaController Generate(string folder)
    {
        var controller = new TaldezaController("127.0.0.1") { ComponentsFileLocation = folder };
        Wait.SetReconnectDelay(controller, TimeSpan.FromSeconds(1));
        var generated = new TaskCompletionSource();
        controller.ComponentsGenerated += (sender, e) => generated.TrySetResult();
        controller.ConnectAndGenerateControls().GetAwaiter().GetResult();
        generated.Task.WaitAsync(Wait.Bound).GetAwaiter().GetResult();
        return controller;
    }

    public void Dispose()
    {
        Generated.Dispose();
        Cached.Dispose();
        Core.Dispose();
        Second.Dispose();
    }
}

[CollectionDefinition("core")]
public class CoreCollection : ICollectionFixture<CoreFixture>
{
}

/// <summary>
/// Bounded waits: on a condition, or on a change raised by a control class.
/// </summary>
public static class Wait
{
    public static readonly TimeSpan Bound = TimeSpan.FromSeconds(30);

    public static async Task<T> Until<T>(Func<T> value, string what) where T : class
    {
        var end = DateTime.UtcNow + Bound;
        while (DateTime.UtcNow < end)
        {
            if (value() is { } found) return found;
            await Task.Delay(50);
        }
        throw new TimeoutException($"Waited {Bound} for {what}");
    }

    public static Task Until(Func<bool> condition, string what) =>
        Until(() => condition() ? string.Empty : null, what);

    /// <summary>
    /// Runs act, then waits for a change that matches.
    /// </summary>
    public static async Task<ChangeGroupChange> ForChange(Action<EventHandler<ChangeGroupChange>> add,
        Action<EventHandler<ChangeGroupChange>> remove, Func<ChangeGroupChange, bool> match, Func<Task> act)
    {
        var found = new TaskCompletionSource<ChangeGroupChange>(TaskCreationOptions.RunContinuationsAsynchronously);
        EventHandler<ChangeGroupChange> handler = (sender, e) =>
        {
            if (match(e)) found.TrySetResult(e);
        };
        add(handler);
        try
        {
            await act();
            return await found.Task.WaitAsync(Bound);
        }
        finally
        {
            remove(handler);
        }
    }

    public static List<ICommunication> Connections(TaldezaController controller) =>
        (List<ICommunication>)typeof(TaldezaController)
            .GetProperty("ActiveConnections", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(controller);

    /// <summary>
    /// Shortens the retry of every connection, which is 65 s, before it connects.
    /// </summary>
    public static void SetReconnectDelay(TaldezaController controller, TimeSpan delay)
    {
        foreach (var connection in Connections(controller)) connection.ReconnectDelay = delay;
    }
}

/// <summary>
/// Keeps what the library logs, so that tests can see it.
/// </summary>
public sealed class LogSink : ILogEventSink
{
    public static readonly ConcurrentQueue<LogEvent> Events = new();

    public void Emit(LogEvent logEvent) => Events.Enqueue(logEvent);

    [ModuleInitializer]
    internal static void Install() =>
        Log.Logger = new LoggerConfiguration().MinimumLevel.Information().WriteTo.Sink(new LogSink()).CreateLogger();
}
