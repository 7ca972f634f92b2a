/*
 * Contract for a device connection over USB or Bluetooth: Connect and Send run asynchronously,
 * while received bytes and connection changes arrive through settable handler properties.
 */
using System;
using System.Threading.Tasks;

namespace briveDor.Connectivity
{
    public interface IiDrivePort
    {
        /// <summary>
        /// Plain delegate properties, not events, so assigning one replaces any handler already
        /// set.
        /// </summary>
        EventHandler<DataReceivedEventArgs> OnDataReceived { get; set; }
        EventHandler<ConnectionEventArgs> OnConnectionStatusChanged { get; set; }

        bool ShouldResendMessage { get; set; }
        bool IsConnected { get; }

        PortType PortType { get; }
        uint Timeout_ms { get; }

        Task Connect();

        void Disconnect();
        Task Send(byte[] data);

        string DeviceID { get; }
        string PortName { get; }
    }
}
