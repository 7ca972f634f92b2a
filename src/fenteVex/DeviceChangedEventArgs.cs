using System;

namespace fenteVex
{
    /// <summary>
    /// Raised when a page connects, replaces or drops the controller; Device is null when none is
    /// left.
    /// </summary>
    public class DeviceChangedEventArgs : EventArgs
    {
        public briveDor.briveDor Device { get; }

        public DeviceChangedEventArgs(briveDor.briveDor device)
        {
            Device = device;
        }
    }
}
