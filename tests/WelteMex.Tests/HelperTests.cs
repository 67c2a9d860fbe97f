/*
 * Tests the helpers callers use directly, without a running core: request building, message
 * publishing, batching, result parsing and value scaling. The scaler and one request builder come
 * from the BriveMex namespace, and the test checks that both builders lay out params the same way.
 * Each test builds its inputs inline and shares no state with the others.
 */
using AnalogScaler = BriveMex.Helpers.AnalogScaler;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using WelteMex.Helpers;
using WelteMex.JRPC;
using WelteMex.Models;

namespace WelteMex.Tests;

/// <summary>
/// The helpers that callers use, which need no core.
/// </summary>
public class HelperTests
{
    [Fact]
    public void GetRequestString_puts_the_parameters_under_params()
    {
        var id = JrpcHelpers.NewId();
        // Two calls in a row must give different ids.
        Assert.NotEqual(id, JrpcHelpers.NewId());

        var request = JObject.Parse(JrpcHelpers.GetRequestString(id, "Control.Get", new[] { "PageText" }));

        Assert.Equal("2.0", (string)request["jsonrpc"]);
        Assert.Equal("Control.Get", (string)request["method"]);
        Assert.Equal(id, (string)request["id"]);
        Assert.Equal("PageText", (string)request["params"]![0]);
        // The BriveMex builder should put the parameter in the same place, and the
        // null-conditional turns a missing params into a failed assertion rather than an
        // exception.
        var older = JObject.Parse(BriveMex.JRPC.JrpcHelpers.GetRequestString(id, "Control.Get", new[] { "PageText" }));
        Assert.Equal("PageText", (string)older["params"]?[0]);
    }

    [Fact]
    public void EventAggregator_hands_each_message_to_its_subscribers_until_they_unsubscribe()
    {
        var aggregator = new EventAggregator();
        var received = new List<string>();
        Action<InterCoreCommunication> first = m => received.Add("first " + m.Command.Id);
        // This subscriber stays registered, and its exception must not stop the later subscriber
        // in either publish.
        Action<InterCoreCommunication> failing = m => throw new InvalidOperationException();
        Action<InterCoreCommunication> last = m => received.Add("last " + m.Command.Id);
        aggregator.Subscribe(first);
        aggregator.Subscribe(failing);
        aggregator.Subscribe(last);

        aggregator.Publish(new InterCoreCommunication(new SendDataMessage("1", null, "")));
        aggregator.Unsubscribe(first);
        aggregator.Publish(new InterCoreCommunication(new SendDataMessage("2", null, "")));

        // After unsubscribing, message 2 reaches only the last subscriber.
        Assert.Equal(new[] { "first 1", "last 1", "last 2" }, received);
        Assert.Throws<ArgumentNullException>(() => aggregator.Publish<InterCoreCommunication>(null));
    }

    [Fact]
    public void ChunkBy_makes_batches_of_the_given_size_in_order()
    {
        var controls = Enumerable.Range(1, 281).ToList();

        var batches = controls.ChunkBy(140);

        // 281 = 140 + 140 + 1, so the final batch holds the remainder.
        Assert.Equal(new[] { 140, 140, 1 }, batches.Select(b => b.Count));
        Assert.Equal(controls, batches.SelectMany(b => b));
        // Empty input yields no batches, not one empty batch.
        Assert.Empty(new List<int>().ChunkBy(140));
    }

    [Fact]
    public void ResultDataConverter_keeps_a_bool_and_turns_any_other_result_into_text()
    {
        JrpcSetResponse Read(string result) => JsonConvert.DeserializeObject<JrpcSetResponse>($"{{\"jsonrpc\":\"2.0\",\"id\":\"1\",\"result\":{result}}}");

        Assert.Equal(true, Read("true").Result);
        // A number comes back as its text, not as an integer.
        Assert.Equal("5", Read("5").Result);
        Assert.Equal("text", Read("\"text\"").Result);
        Assert.Equal(new JObject { ["a"] = 1 }.ToString(), Read("{\"a\":1}").Result);
    }

    [Fact]
    public void AnalogScaler_scales_within_the_limits_and_clamps_outside_them()
    {
        var scaler = new AnalogScaler(0, 65535, 0, 100);
        // Half of 0..100 maps to 32767.5, which comes out as 32768.
        Assert.Equal(32768, scaler.GetScale(50));
        Assert.Equal(0, scaler.GetScale(-5));
        Assert.Equal(65535, scaler.GetScale(150));

        var reversed = new AnalogScaler(100, 0, 0, 10);
        // With the output range reversed, 2 of 0..10 is 20%, so 100 − 20 = 80.
        Assert.Equal(80, reversed.GetScale(2));
        Assert.Equal(0, reversed.GetScale(10));
    }
}
