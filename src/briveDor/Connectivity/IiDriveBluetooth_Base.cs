/*
 * Declares the Bluetooth form of IiDrivePort as a set of abstract members that each concrete
 * subclass must supply: connection state and capability flags, callbacks for received bytes and
 * connection changes, mouse and chair handler registration, and connect, disconnect and send. It
 * also fixes five static GUID constants.
 */
using briveDor.Connectivity;
using System;
using System.Threading.Tasks;

namespace briveDor.Connectivity
{
    public abstract class IiDriveBluetooth_Base : IiDrivePort
    {
        /// <summary>
        /// The setter is protected, so only subclasses can change this flag and outside code can
        /// only read it.
        /// </summary>
        public abstract bool IsConnected { get; protected set; }
        public abstract PortType PortType { get; }
        public abstract UInt32 Timeout_ms { get; }
        public abstract string DeviceID { get; }
        public abstract string PortName { get; }
        public abstract bool BTMouseVectorSupported { get; }
        public abstract bool BTChairVectorSupported { get; }

        /// <summary>
        /// These callbacks are plain delegate properties rather than events, so assigning one
        /// replaces any handler already stored instead of adding to it.
        /// </summary>
        public abstract EventHandler<DataReceivedEventArgs> OnDataReceived { get; set; }
        public abstract EventHandler<ConnectionEventArgs> OnConnectionStatusChanged { get; set; }
        public abstract bool ShouldResendMessage { get; set; }

        /// <summary>
        /// Each GUID is parsed once when the type is initialised, and because the fields are static
        /// the same values serve every subclass.
        /// </summary>
        public static readonly Guid BLE_VECTOR_RX = Guid.Parse("713D2805-503E-4C75-BA94-3148F18D941E");
        public static readonly Guid BLE_MOUSE_RX = Guid.Parse("713D2804-503E-4C75-BA94-3148F18D941E");
        public static readonly Guid BLE_SHIELD_TX = Guid.Parse("713D2803-503E-4C75-BA94-3148F18D941E");
        public static readonly Guid BLE_SHIELD_RX = Guid.Parse("713D2802-503E-4C75-BA94-3148F18D941E");
        public static readonly Guid BLE_SHIELD_SERVICE = Guid.Parse("713D2800-503E-4C75-BA94-3148F18D941E");

        public abstract Task AddMouseEventHandler(EventHandler<MouseEventArgs> evt);
        public abstract Task RemoveMouseEventHandler(EventHandler<MouseEventArgs> evt);
        public abstract Task AddChairVectorEventHandler(EventHandler<ChairEventArgs> evt);
        public abstract Task RemoveChairVectorEventHandler(EventHandler<ChairEventArgs> evt);
        public abstract Task Connect();
        public abstract void Disconnect();
        public abstract Task Send(byte[] data);
    }
}
