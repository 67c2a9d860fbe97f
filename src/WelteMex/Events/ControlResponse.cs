/*
 * Outcome of a get or set: request id, number, position, text or text list, and control and
 * component names.
 */
using System.Collections.Generic;

namespace WelteMex.Events;

public class ControlResponse
{
    public string Id { get; set; }

    public double Value { get; set; }

    public float Position { get; set; }

    public string StringValue { get; set; }

    public string ControlName { get; set; }

    public string ComponentName { get; set; }

    public List<string> StringsValue { get; set; }
}
