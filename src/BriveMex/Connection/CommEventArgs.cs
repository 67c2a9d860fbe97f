/*
 * Event arguments carrying one string of data given at construction.
 */
using System;
using WelteMex.Connection;

namespace BriveMex.Connection
{
    public class CommEventArgs : EventArgs
    {
        public CommEventArgs(string d)
        {
            Data = d;
        }

        public string Data { get; set; }
    }
}
