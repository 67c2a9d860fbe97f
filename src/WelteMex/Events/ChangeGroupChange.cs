/*
 * Event data holding one change's name, numeric value, text value and component.
 */
using System;

namespace WelteMex.Events;

public class ChangeGroupChange : EventArgs
{
    public string Name { get; set; }
    public double Value { get; set; }
    public string String { get; set; }
    public string Component { get; set; }
}
