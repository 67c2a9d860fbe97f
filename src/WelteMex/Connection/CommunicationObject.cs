/*
 * Sends JSON-RPC get and set requests for named controls through the TaldezaController and waits
 * for the reply by polling. Each public method picks a request form by whether componentName is
 * empty: a non-empty name sends Component.Get or Component.Set with the control nested under the
 * component, and an empty one sends Control.Get or Control.Set. The private senders register
 * Process or ProcessSet as the callback, and both store the raw reply in Response and set
 * _workerFinished. The public methods poll that flag every 10 ms for up to 30 seconds, turn a
 * reply error into an InvalidOperationException, and otherwise pack the result into a
 * ControlResponse.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using WelteMex.Events;
using WelteMex.JRPC;
using WelteMex.Models;
using Serilog;
// ReSharper disable AsyncVoidLambda

namespace WelteMex.Connection;

internal class CommunicationObject : IDisposable
{
    private readonly ILogger _log;
    /// <summary>
    /// Completion flag polled by every public method; only Process and ProcessSet write it, and
    /// both set it to true.
    /// </summary>
    private bool _workerFinished;

    public CommunicationObject(TaldezaController core)
    {
        _log = Log.ForContext<CommunicationObject>();
        Core = core;
    }

    /// <summary>
    /// Raw JSON text of the latest reply, stored by the callbacks and deserialized after the wait
    /// loop ends.
    /// </summary>
    private string Response { get; set; }

    private TaldezaController Core { get; set; }
    /// <summary>
    /// Start of the 30-second timeout window; each public method sets it before sending its
    /// request.
    /// </summary>
    private DateTime CommandIssuedTime { get; set; }

    /// <summary>
    /// Sends Component.Get for one control of a component and reads the first entry of the reply's
    /// Controls list; First throws InvalidOperationException if that list is empty.
    /// </summary>
    public async Task<ControlResponse> GetResponse(string componentName, string controlName)
    {
        // A Control.Get reply is a list, which GetControlResponse reads.
        if (string.IsNullOrEmpty(componentName)) return await GetControlResponse(componentName, controlName);
        // Set before sending, so any time the send itself takes counts toward the timeout.
        CommandIssuedTime = DateTime.Now;
        await Get(componentName, controlName);

        // Checks after each 10 ms delay; a request sent at time T throws on the first check after
        // T plus 30 seconds.
        while (!_workerFinished)
        {
            await Task.Delay(TimeSpan.FromMilliseconds(10));
            if (DateTime.Now > CommandIssuedTime.AddSeconds(30))
                throw new TimeoutException("Timed out waiting for response (30 Seconds)");
        }

        // Parsed as a component result, the shape of a reply to Component.Get.
        var res = JsonConvert.DeserializeObject<JrpcControlResponse<JrpcComponentResult>>(Response);
        // A reply carrying an error object becomes an exception with the server's code and
        // message, and the result is not read.
        if (res.Error != null) throw new InvalidOperationException($"Server Error Code {res.Error.Code} {res.Error.Message}");
        // Only the first control is copied; ComponentName echoes the argument rather than the
        // reply.
        return new ControlResponse
        {
            Id = res.Id,
            ComponentName = componentName,
            ControlName = res.Result.Controls.First().Name,
            Value = res.Result.Controls.First().Value,
            StringValue = res.Result.Controls.First().StringValue,
            StringsValue = res.Result.Controls.First().Strings,
        };
    }

    /// <summary>
    /// Sends Control.Get for a control named without a component; the reply's Result is
    /// deserialized as a list and its first entry is used.
    /// </summary>
    public async Task<ControlResponse> GetControlResponse(string componentName, string controlName)
    {
        // A Component.Get reply is an object, which GetResponse reads.
        if (!string.IsNullOrEmpty(componentName)) return await GetResponse(componentName, controlName);
        CommandIssuedTime = DateTime.Now;
        // GetControl registers ProcessSet rather than Process as the callback; the two behave the
        // same.
        await GetControl(controlName);

        while (!_workerFinished)
        {
            await Task.Delay(TimeSpan.FromMilliseconds(10));
            if (DateTime.Now > CommandIssuedTime.AddSeconds(30))
                throw new TimeoutException("Timed out waiting for response (30 Seconds)");
        }

        // First throws InvalidOperationException if the reply's list is empty.
        var res = JsonConvert.DeserializeObject<JrpcControlResponse<List<JrpcControl>>>(Response);
        if (res.Error != null) throw new InvalidOperationException($"Server Error Code {res.Error.Code} {res.Error.Message}");
        return new ControlResponse
        {
            Id = res.Id,
            ComponentName = componentName,
            ControlName = res.Result.First().Name,
            Value = res.Result.First().Value,
            StringValue = res.Result.First().StringValue,
            StringsValue = res.Result.First().Strings
        };
    }

    /// <summary>
    /// Sets a numeric value; with a component name it sends Component.Set including Ramp, and
    /// without one it sends Control.Set with Name and Value only, so ramp has no effect there.
    /// </summary>
    public async Task<ControlResponse> SetResponse(string componentName, string controlName, double value, double ramp = 0)
    {
        CommandIssuedTime = DateTime.Now;
        if (!string.IsNullOrEmpty(componentName))
            await Set(componentName, controlName, value, ramp);
        else
            await SetControl(controlName, value);

        while (!_workerFinished)
        {
            await Task.Delay(TimeSpan.FromMilliseconds(10));
            if (DateTime.Now > CommandIssuedTime.AddSeconds(30))
                throw new TimeoutException("Timed out waiting for response (30 Seconds)");
        }

        // Only Id and Error of the set reply are read; the returned Value and StringValue echo the
        // request, so a value of 0.5 gives StringValue "0.5" in any culture.
        var res = JsonConvert.DeserializeObject<JrpcSetResponse>(Response);
        if (res.Error != null) throw new InvalidOperationException($"Server Error Code {res.Error.Code} {res.Error.Message}");
        return new ControlResponse
        {
            Id = res.Id,
            ComponentName = componentName,
            ControlName = controlName,
            Value = value,
            StringValue = value.ToString(System.Globalization.CultureInfo.InvariantCulture)
        };
    }

    /// <summary>
    /// Sets a Position instead of a Value. Because ramp has no default here, a call such as
    /// SetResponse(c, n, 0.5f) without a ramp binds to the double overload and sends Value instead.
    /// </summary>
    public async Task<ControlResponse> SetResponse(string componentName, string controlName, float percent, double ramp)
    {
        CommandIssuedTime = DateTime.Now;
        if (!string.IsNullOrEmpty(componentName))
            await Set(componentName, controlName, percent, ramp);
        else
            await SetControl(controlName, percent);

        while (!_workerFinished)
        {
            await Task.Delay(TimeSpan.FromMilliseconds(10));
            if (DateTime.Now > CommandIssuedTime.AddSeconds(30))
                throw new TimeoutException("Timed out waiting for response (30 Seconds)");
        }

        var res = JsonConvert.DeserializeObject<JrpcSetResponse>(Response);
        if (res.Error != null) throw new InvalidOperationException($"Server Error Code {res.Error.Code} {res.Error.Message}");
        // Value stays 0; the percent goes into Position and, in invariant form, into StringValue.
        return new ControlResponse
        {
            Id = res.Id,
            ComponentName = componentName,
            ControlName = controlName,
            Position = percent,
            StringValue = percent.ToString(System.Globalization.CultureInfo.InvariantCulture)
        };
    }

    public async Task<ControlResponse> SetResponse(string componentName, string controlName, bool state)
    {
        CommandIssuedTime = DateTime.Now;
        if (!string.IsNullOrEmpty(componentName))
            await Set(componentName, controlName, state);
        else
            await SetControl(controlName, Convert.ToDouble(state));

        while (!_workerFinished)
        {
            await Task.Delay(TimeSpan.FromMilliseconds(10));
            if (DateTime.Now > CommandIssuedTime.AddSeconds(30))
                throw new TimeoutException("Timed out waiting for response (30 Seconds)");
        }

        JrpcSetResponse res;
        // Deserialization is wrapped so the raw reply is logged before the exception is rethrown.
        try
        {
            res = JsonConvert.DeserializeObject<JrpcSetResponse>(Response);
        }
        catch (Exception e)
        {
            _log.Error(e, "Error Converting Response, {Response}", Response);
            throw;
        }

        if (res.Error != null) throw new InvalidOperationException($"Server Error Code {res.Error.Code} {res.Error.Message}");
        // true yields Value 1 and StringValue "True"; false yields 0 and "False".
        return new ControlResponse
        {
            Id = res.Id,
            ComponentName = componentName,
            ControlName = controlName,
            Value = Convert.ToDouble(state),
            StringValue = state.ToString(System.Globalization.CultureInfo.InvariantCulture)
        };
    }

    /// <summary>
    /// Sets a string through the string overloads of Set or SetControl; the returned Value is
    /// always 0 and StringValue echoes the input.
    /// </summary>
    public async Task<ControlResponse> SetResponse(string componentName, string controlName, string state)
    {
        CommandIssuedTime = DateTime.Now;
        if (!string.IsNullOrEmpty(componentName))
            await Set(componentName, controlName, state);
        else
            await SetControl(controlName, state);

        while (!_workerFinished)
        {
            await Task.Delay(TimeSpan.FromMilliseconds(10));
            if (DateTime.Now > CommandIssuedTime.AddSeconds(30))
                throw new TimeoutException("Timed out waiting for response (30 Seconds)");
        }

        var res = JsonConvert.DeserializeObject<JrpcSetResponse>(Response);
        if (res.Error != null) throw new InvalidOperationException($"Server Error Code {res.Error.Code} {res.Error.Message}");
        try
        {
            return new ControlResponse
            {
                Id = res.Id,
                ComponentName = componentName,
                ControlName = controlName,
                Value = 0,
                StringValue = state
            };
        }
        catch (Exception e)
        {
            // Logs the inputs and raw reply only when componentName is not null, then rethrows in
            // every case.
            if (componentName != null)
                _log.Error(e, "Error Creating Return value Inputs {Component}, {Control}, {State} {Response}", componentName, controlName, state,
                    Response);
            throw;
        }
    }

    /// <summary>
    /// Builds a Component.Get request with the component name and one nested control, and registers
    /// Process to receive the reply.
    /// </summary>
    private async Task Get(string componentName, string controlName)
    {
        // The same id is passed to SendDataMessage and written into the request string.
        var id = JrpcHelpers.NewId();
        await Core.ProxyToCore(this, new SendDataMessage(id, Process, JrpcHelpers.GetRequestString(id, "Component.Get", new
        {
            Name = componentName, Controls = new[]
            {
                new
                {
                    Name = controlName
                }
            }
        })));
    }

    private async Task GetControl(string controlName)
    {
        var id = JrpcHelpers.NewId();
        // Control.Get takes its parameters as a bare array of control names, here with one entry.
        await Core.ProxyToCore(this, new SendDataMessage(id, ProcessSet, JrpcHelpers.GetRequestString(id, "Control.Get", new[]
        {
            controlName
        })));
    }

    /// <summary>
    /// Control.Set with a numeric Value; also used for booleans converted to 1 or 0.
    /// </summary>
    private async Task SetControl(string controlName, double value)
    {
        var id = JrpcHelpers.NewId();
        await Core.ProxyToCore(this, new SendDataMessage(id, ProcessSet, JrpcHelpers.GetRequestString(id, "Control.Set", new
        {
            Name = controlName,
            Value = value
        })));
    }

    private async Task SetControl(string controlName, float percent)
    {
        var id = JrpcHelpers.NewId();
        await Core.ProxyToCore(this, new SendDataMessage(id, ProcessSet, JrpcHelpers.GetRequestString(id, "Control.Set", new
        {
            Name = controlName,
            Position = percent
        })));
    }

    private async Task SetControl(string controlName, string value)
    {
        var id = JrpcHelpers.NewId();
        await Core.ProxyToCore(this, new SendDataMessage(id, ProcessSet, JrpcHelpers.GetRequestString(id, "Control.Set", new
        {
            Name = controlName,
            Value = value
        })));
    }

    /// <summary>
    /// Component.Set with one nested control carrying Value and Ramp.
    /// </summary>
    private async Task Set(string componentName, string controlName, double value, double ramp)
    {
        var id = JrpcHelpers.NewId();
        await Core.ProxyToCore(this, new SendDataMessage(id, ProcessSet, JrpcHelpers.GetRequestString(id, "Component.Set", new
        {
            Name = componentName, Controls = new[]
            {
                new
                {
                    Name = controlName, Value = value, Ramp = ramp
                }
            }
        })));
    }

    private async Task Set(string componentName, string controlName, float percent, double ramp)
    {
        var id = JrpcHelpers.NewId();
        await Core.ProxyToCore(this, new SendDataMessage(id, ProcessSet, JrpcHelpers.GetRequestString(id, "Component.Set", new
        {
            Name = componentName, Controls = new[]
            {
                new
                {
                    Name = controlName, Position = percent, Ramp = ramp
                }
            }
        })));
    }

    /// <summary>
    /// No Ramp is sent for boolean and string sets.
    /// </summary>
    private async Task Set(string componentName, string controlName, bool value)
    {
        var id = JrpcHelpers.NewId();
        await Core.ProxyToCore(this, new SendDataMessage(id, ProcessSet, JrpcHelpers.GetRequestString(id, "Component.Set", new
        {
            Name = componentName, Controls = new[]
            {
                new
                {
                    Name = controlName, Value = value
                }
            }
        })));
    }

    private async Task Set(string componentName, string controlName, string value)
    {
        var id = JrpcHelpers.NewId();
        await Core.ProxyToCore(this, new SendDataMessage(id, ProcessSet, JrpcHelpers.GetRequestString(id, "Component.Set", new
        {
            Name = componentName, Controls = new[]
            {
                new
                {
                    Name = controlName, Value = value
                }
            }
        })));
    }

    /// <summary>
    /// Stores the raw reply text and sets the flag that ends the wait loops.
    /// </summary>
    private void Process(string data)
    {
        Response = data;
        _workerFinished = true;
    }

    /// <summary>
    /// Identical to Process; used for Control.Get and every set request.
    /// </summary>
    private void ProcessSet(string data)
    {
        Response = data;
        _workerFinished = true;
    }

    public void Dispose()
    {
    }
}
