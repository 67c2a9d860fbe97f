/*
 * Event argument that carries one string, passed to the constructor and settable afterwards.
 */
using System;

namespace WelteMex.Connection;

public class CommEventArgs : EventArgs
{
    public CommEventArgs(string d)
    {
        Data = d;
    }

    public string Data { get; set; }
}
