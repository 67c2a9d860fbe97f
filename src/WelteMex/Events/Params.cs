/*
 * Groups a list of ChangeGroupChange entries under one string Id.
 */
using System.Collections.Generic;

namespace WelteMex.Events;

public class Params
{
    public string Id { get; set; }
    public List<ChangeGroupChange> Changes { get; set; }
}
