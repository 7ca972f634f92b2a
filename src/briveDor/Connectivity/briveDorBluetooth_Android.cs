using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Android.App;
using Android.Bluetooth;
using Java.Util;

namespace briveDor.Connectivity
{
    /// <summary>
    /// Bluetooth LE port to the controller over the Android GATT API. GattCallbackHelper fills in
    /// the characteristics and signals StatusChange once the services of a bonded device are found.
    /// </summary>
    public class briveDorBluetooth_Android : IiDriveBluetooth_Base
    {
        // largest write the TX characteristic takes at once
        private const int MAX_CHUNK_SIZE = 20;
        // how long Connect waits for the services
        private const int CONNECT_TIMEOUT_MS = 5000;

        /// <summary>
        /// The base's identifiers as Android UUIDs.
        /// </summary>
        public static new readonly UUID BLE_VECTOR_RX = UUID.FromString(IiDriveBluetooth_Base.BLE_VECTOR_RX.ToString());
        public static new readonly UUID BLE_MOUSE_RX = UUID.FromString(IiDriveBluetooth_Base.BLE_MOUSE_RX.ToString());
        public static new readonly UUID BLE_SHIELD_TX = UUID.FromString(IiDriveBluetooth_Base.BLE_SHIELD_TX.ToString());
        public static new readonly UUID BLE_SHIELD_RX = UUID.FromString(IiDriveBluetooth_Base.BLE_SHIELD_RX.ToString());
        public static new readonly UUID BLE_SHIELD_SERVICE = UUID.FromString(IiDriveBluetooth_Base.BLE_SHIELD_SERVICE.ToString());
        public static readonly UUID CLIENT_CHARACTERISTIC_CONFIG = UUID.FromString("00002902-0000-1000-8000-00805f9b34fb");

        // set by GattCallbackHelper when the services are discovered
        internal BluetoothGattService bleShieldService;
        internal BluetoothGattCharacteristic rxServiceCharacteristic;
        internal BluetoothGattCharacteristic txServiceCharacteristic;
        internal BluetoothGattCharacteristic rxMouseCharacteristic;
        internal BluetoothGattCharacteristic rxVectorCharacteristic;
        internal EventWaitHandle StatusChange = new AutoResetEvent(false);

        // raised by GattCallbackHelper from the notifications
        internal EventHandler<ChairEventArgs> OnChairVectorChanged;
        internal EventHandler<MouseEventArgs> OnMouseVectorChanged;

        private BluetoothDevice device;
        private BluetoothGatt gatt;
        private readonly object sendLock = new object();
        private volatile bool shouldResendMessage;

        public briveDorBluetooth_Android(BluetoothDevice device)
        {
            this.device = device;
        }

        public override bool IsConnected { get; protected set; }
        public override PortType PortType { get { return PortType.BLUETOOTH; } }
        public override uint Timeout_ms { get { return 1000; } }
        public override string DeviceID { get { return device.Address; } }
        public override string PortName { get { return device.Name; } }
        public override bool BTMouseVectorSupported { get { return rxMouseCharacteristic != null; } }
        public override bool BTChairVectorSupported { get { return rxVectorCharacteristic != null; } }

        public override EventHandler<DataReceivedEventArgs> OnDataReceived { get; set; }
        public override EventHandler<ConnectionEventArgs> OnConnectionStatusChanged { get; set; }

        /// <summary>
        /// Set when the controller asks for the message being sent again; Send then starts that
        /// message over from its first chunk.
        /// </summary>
        public override bool ShouldResendMessage
        {
            get { return shouldResendMessage; }
            set { shouldResendMessage = value; }
        }

        /// <summary>
        /// Connects the GATT link and waits for the services; throws ConnectionException when they
        /// are not found in time.
        /// </summary>
        public override async Task Connect()
        {
            StatusChange.Reset();
            gatt = device.ConnectGatt(Application.Context, false, new GattCallbackHelper(this));

            if (!await Task.Run(() => StatusChange.WaitOne(CONNECT_TIMEOUT_MS)))
            {
                gatt.Disconnect();
                gatt.Close();
                gatt = null;
                throw new ConnectionException("Could not connect to " + PortName + ".");
            }

            IsConnected = true;
        }

        public override void Disconnect()
        {
            if (gatt != null)
            {
                gatt.Disconnect();
                gatt.Close();
                gatt = null;
            }

            IsConnected = false;
        }

        /// <summary>
        /// Writes TX in chunks of at most 20 bytes, one message at a time. Throws
        /// InvalidOperationException when the port is closed or a write fails.
        /// </summary>
        public override Task Send(byte[] data)
        {
            if (!IsConnected)
                throw new InvalidOperationException("Port is closed");

            lock (sendLock)
            {
                int offset = 0;
                while (offset < data.Length)
                {
                    // The controller asked for this message again, so start it over.
                    if (ShouldResendMessage)
                    {
                        ShouldResendMessage = false;
                        offset = 0;
                    }

                    int count = Math.Min(MAX_CHUNK_SIZE, data.Length - offset);
                    byte[] chunk = new byte[count];
                    Array.Copy(data, offset, chunk, 0, count);

                    txServiceCharacteristic.SetValue(chunk);
                    if (!gatt.WriteCharacteristic(txServiceCharacteristic))
                        throw new InvalidOperationException("Write failed");

                    offset += count;
                }
            }

            return Task.CompletedTask;
        }

        /// <summary>
        /// The first handler turns the mouse notifications on.
        /// </summary>
        public override Task AddMouseEventHandler(EventHandler<MouseEventArgs> evt)
        {
            bool first = OnMouseVectorChanged == null;
            OnMouseVectorChanged += evt;

            if (first)
                SetNotification(rxMouseCharacteristic, true);
            return Task.CompletedTask;
        }

        /// <summary>
        /// Removing the last handler turns the mouse notifications off.
        /// </summary>
        public override Task RemoveMouseEventHandler(EventHandler<MouseEventArgs> evt)
        {
            bool had = OnMouseVectorChanged != null;
            OnMouseVectorChanged -= evt;

            if (had && OnMouseVectorChanged == null)
                SetNotification(rxMouseCharacteristic, false);
            return Task.CompletedTask;
        }

        /// <summary>
        /// The first handler turns the chair vector notifications on.
        /// </summary>
        public override Task AddChairVectorEventHandler(EventHandler<ChairEventArgs> evt)
        {
            bool first = OnChairVectorChanged == null;
            OnChairVectorChanged += evt;

            if (first)
                SetNotification(rxVectorCharacteristic, true);
            return Task.CompletedTask;
        }

        /// <summary>
        /// Removing the last handler turns the chair vector notifications off.
        /// </summary>
        public override Task RemoveChairVectorEventHandler(EventHandler<ChairEventArgs> evt)
        {
            bool had = OnChairVectorChanged != null;
            OnChairVectorChanged -= evt;

            if (had && OnChairVectorChanged == null)
                SetNotification(rxVectorCharacteristic, false);
            return Task.CompletedTask;
        }

        /// <summary>
        /// Turns a characteristic's notifications on or off, locally and in its CCCD descriptor.
        /// Does nothing when the device lacks the characteristic or the link is closed.
        /// </summary>
        private void SetNotification(BluetoothGattCharacteristic characteristic, bool enable)
        {
            if (characteristic == null || gatt == null)
                return;

            gatt.SetCharacteristicNotification(characteristic, enable);
            BluetoothGattDescriptor descriptor = characteristic.GetDescriptor(CLIENT_CHARACTERISTIC_CONFIG);
            descriptor.SetValue((enable ? BluetoothGattDescriptor.EnableNotificationValue : BluetoothGattDescriptor.DisableNotificationValue).ToArray());
            gatt.WriteDescriptor(descriptor);
        }
    }
}
