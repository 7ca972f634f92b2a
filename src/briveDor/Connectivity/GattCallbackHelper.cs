/*
 * Receives Android GATT callbacks for one connection and passes every result to the owning
 * briveDorBluetooth_Android through its fields and events. A successful connect starts service
 * discovery. The discovery callback stores the service and four characteristics on the parent,
 * turns on RX notifications, and signals StatusChange for bonded devices. Notifications and reads
 * are routed by UUID: RX bytes are passed on raw, while vector and mouse payloads are decoded into
 * ChairVector or MouseVector objects. The parent's characteristic fields are empty until discovery
 * completes.
 */
using System;
using System.Linq;
using Android.Bluetooth;
using Android.Runtime;
using static Android.Bluetooth.BluetoothGattDescriptor;
using briveDor.Connectivity;
using briveDor.Parameters;

namespace briveDor.Connectivity
{
    internal class GattCallbackHelper : BluetoothGattCallback
    {
        // status codes
        private const int GATT_CONN_TIMEOUT = 8;

        // parent instance
        private briveDorBluetooth_Android parent;

        /// <summary>
        /// Basic constructor for management callbacks.
        /// </summary>
        public GattCallbackHelper(briveDorBluetooth_Android parent)
        {
            // The parent is shared: this callback writes its characteristic fields and raises its
            // events, so the parent must exist before any callback arrives.
            this.parent = parent;
        }

        /// <summary>
        /// On success, Connected and Disconnected each raise the event with the matching flag, and
        /// other states raise nothing. On failure, a false event is raised only for the timeout
        /// code or a Disconnected state; any other failure is ignored.
        /// </summary>
        public override void OnConnectionStateChange(BluetoothGatt gatt, [GeneratedEnum] GattStatus status, [GeneratedEnum] ProfileState newState)
        {
            base.OnConnectionStateChange(gatt, status, newState);
            
            if (status == GattStatus.Success)
            {
                // Discovery is started before the event is raised, so handlers see a connected
                // state while the characteristic fields may still be unset.
                if (newState == ProfileState.Connected)
                {
                    // Connect
                    gatt.DiscoverServices();
                    parent.OnConnectionStatusChanged?.Invoke(this, new ConnectionEventArgs(newState == ProfileState.Connected));
                }
                else if (newState == ProfileState.Disconnected)
                {
                    parent.OnConnectionStatusChanged?.Invoke(this, new ConnectionEventArgs(newState == ProfileState.Connected));
                }
            }
            else if (status == (GattStatus)GATT_CONN_TIMEOUT || newState == ProfileState.Disconnected)
            {
                parent.OnConnectionStatusChanged?.Invoke(this, new ConnectionEventArgs(false));
            }
        }

        public override void OnServicesDiscovered(BluetoothGatt gatt, [GeneratedEnum] GattStatus status)
        {
            base.OnServicesDiscovered(gatt, status);

            if (status == GattStatus.Success)
            {
                // GetService returns null when the device lacks the service; nothing further
                // happens then, and the characteristic fields keep their earlier values.
                parent.bleShieldService = gatt.GetService(briveDorBluetooth_Android.BLE_SHIELD_SERVICE);

                if (parent.bleShieldService != null)
                {
                    // Postions service
                    parent.rxServiceCharacteristic = parent.bleShieldService.GetCharacteristic(briveDorBluetooth_Android.BLE_SHIELD_RX);
                    parent.txServiceCharacteristic = parent.bleShieldService.GetCharacteristic(briveDorBluetooth_Android.BLE_SHIELD_TX);

                    // Joystick services
                    parent.rxMouseCharacteristic = parent.bleShieldService.GetCharacteristic(briveDorBluetooth_Android.BLE_MOUSE_RX);
                    parent.rxVectorCharacteristic = parent.bleShieldService.GetCharacteristic(briveDorBluetooth_Android.BLE_VECTOR_RX);

                    // Get characteristic and request for it's change notifications.
                    gatt.SetCharacteristicNotification(parent.rxServiceCharacteristic, true);
                    // Notifications take two steps: SetCharacteristicNotification enables them
                    // locally, and writing EnableNotificationValue to the client configuration
                    // descriptor enables them on the device. Only the RX characteristic is
                    // subscribed here.
                    BluetoothGattDescriptor descriptor = parent.rxServiceCharacteristic.GetDescriptor(briveDorBluetooth_Android.CLIENT_CHARACTERISTIC_CONFIG);
                    descriptor.SetValue(BluetoothGattDescriptor.EnableNotificationValue.ToArray());
                    gatt.WriteDescriptor(descriptor);

                    // StatusChange is set here only when the device is already bonded.
                    if (gatt.Device.BondState == Bond.Bonded)
                        parent.StatusChange.Set();
                }
            }
        }

        /// <summary>
        /// Dispatches pushed values by UUID. RX data goes out unchanged, and the vector and mouse
        /// payloads are decoded only when they are non-null and have a subscriber.
        /// </summary>
        public override void OnCharacteristicChanged(BluetoothGatt gatt, BluetoothGattCharacteristic characteristic)
        {
            base.OnCharacteristicChanged(gatt, characteristic);

            if (characteristic.Uuid.Equals(briveDorBluetooth_Android.BLE_SHIELD_RX))
                parent.OnDataReceived?.Invoke(this, new DataReceivedEventArgs(characteristic.GetValue()));
            else if (characteristic.Uuid.Equals(briveDorBluetooth_Android.BLE_VECTOR_RX))
            {
                if (characteristic.GetValue() != null && parent.OnChairVectorChanged != null)
                {
                    // Each byte is reinterpreted as signed, so 0xF6 becomes -10 and 0x80–0xFF map
                    // to -128..-1 before reaching Percentage.
                    var buffer = characteristic.GetValue().Select(b => (sbyte)b).ToArray();

                    // deconstruct chair vector
                    var x = new Percentage(buffer[0]);
                    var y = new Percentage(buffer[1]);
                    // Flag bytes 0x01–0x7F read as true. After the signed cast, 0x80–0xFF are
                    // negative and read as false, like 0x00.
                    var mode = buffer[2] > 0x00;
                    var safetyStop = buffer[3] > 0x00;
                    // The payload must hold at least four bytes; a shorter array throws
                    // IndexOutOfRangeException while indexing.
                    ChairVector chairData = new ChairVector(x, y, mode, safetyStop);

                    if (parent.OnChairVectorChanged != null)
                        parent.OnChairVectorChanged.Invoke(this, new ChairEventArgs(chairData));
                }
            }
            else if (characteristic.Uuid.Equals(briveDorBluetooth_Android.BLE_MOUSE_RX))
            {
                if (characteristic.GetValue() != null && parent.OnMouseVectorChanged != null)
                {
                    var buffer = characteristic.GetValue().ToArray().Select(b => (sbyte)b).ToArray();

                    var mouseX = new Percentage(buffer[0]);                             // x percentage
                    var mouseY = new Percentage(buffer[1]);                             // y percentage                                           
                    // Casting back to byte undoes the signed cast, so 0xFF gives ClickType value
                    // 255 rather than -1. This payload needs at least three bytes.
                    var clickType = (ClickType)(byte)buffer[2];

                    MouseVector mouseVector = new MouseVector(mouseX, mouseY, clickType);

                    if (parent.OnMouseVectorChanged != null)
                        parent.OnMouseVectorChanged.Invoke(this, new MouseEventArgs(mouseVector));
                }
            }
        }

        /// <summary>
        /// Decodes explicitly read values the same way as notifications. The read status is not
        /// checked, so decoding runs on whatever value the characteristic holds.
        /// </summary>
        public override void OnCharacteristicRead(BluetoothGatt gatt, BluetoothGattCharacteristic characteristic, [GeneratedEnum] GattStatus status)
        {
            base.OnCharacteristicRead(gatt, characteristic, status);

            if (characteristic.Uuid.Equals(briveDorBluetooth_Android.BLE_SHIELD_RX))
                parent.OnDataReceived?.Invoke(this, new DataReceivedEventArgs(characteristic.GetValue()));
            else if (characteristic.Uuid.Equals(briveDorBluetooth_Android.BLE_VECTOR_RX))
            {
                if (characteristic.GetValue() != null && parent.OnChairVectorChanged != null)
                {
                    var buffer = characteristic.GetValue().Select(b => (sbyte)b).ToArray();

                    // deconstruct chair vector
                    var x = new Percentage(buffer[0]);
                    var y = new Percentage(buffer[1]);
                    var mode = buffer[2] > 0x00;
                    var safetyStop = buffer[3] > 0x00;
                    ChairVector chairData = new ChairVector(x, y, mode, safetyStop);

                    parent.OnChairVectorChanged.Invoke(this, new ChairEventArgs(chairData));
                }
            }
            else if (characteristic.Uuid.Equals(briveDorBluetooth_Android.BLE_MOUSE_RX))
            {
                if (characteristic.GetValue() != null && parent.OnMouseVectorChanged != null)
                {
                    var buffer = characteristic.GetValue().ToArray().Select(b => (sbyte)b).ToArray();

                    var mouseX = new Percentage(buffer[0]);                             // x percentage
                    var mouseY = new Percentage(buffer[1]);                             // y percentage                                           
                    var clickType = (ClickType)(byte)buffer[2];

                    MouseVector mouseVector = new MouseVector(mouseX, mouseY, clickType);

                    parent.OnMouseVectorChanged.Invoke(this, new MouseEventArgs(mouseVector));
                }
            }
        }
    }

    /// <summary>
    /// Carries only the fixed message "Device rejected command." and no other data.
    /// </summary>
    public class NackException : Exception
    {
        public NackException() : base("Device rejected command.") { }
    }
}
