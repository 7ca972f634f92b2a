/*
 * Event data that carries one connection state, fixed when the object is created.
 */
using System;

namespace briveDor.Connectivity
{
    public class ConnectionEventArgs : EventArgs
    {
        public bool IsConnected { get; }

        public ConnectionEventArgs(bool connected)
        {
            IsConnected = connected;
        }
    }
}
