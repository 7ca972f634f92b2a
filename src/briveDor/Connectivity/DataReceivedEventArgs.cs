/*
 * Event data that wraps a received byte array, set once when the object is built.
 */
using System;

namespace briveDor.Connectivity
{
    public class DataReceivedEventArgs : EventArgs
    {
        public byte[] Data { get; }

        public DataReceivedEventArgs(byte[] data)
        {
            Data = data;
        }
    }
}
