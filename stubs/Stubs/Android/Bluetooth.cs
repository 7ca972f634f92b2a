// Stand-in for Mono.Android's Android.Bluetooth: the adapter, device and GATT client types and
// members this repo calls. The far end of every link is a peripheral in the stand-in's air
// (Air.cs), i.e. the simulated controller. Callbacks come on one thread per link, in order,
// never on the caller's thread, as Android's binder thread delivers them.
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Bluetooth.LE;
using Android.Runtime;
using Java.Util;

namespace Android.Bluetooth
{
    public enum GattStatus
    {
        Success = 0
    }

    public enum ProfileState
    {
        Disconnected = 0,
        Connected = 2
    }

    public enum Bond
    {
        Bonded = 12
    }

    public class BluetoothManager
    {
        internal static readonly BluetoothManager Instance = new BluetoothManager();

        private BluetoothManager()
        {
        }

        public BluetoothAdapter Adapter { get { return BluetoothAdapter.DefaultAdapter; } }
    }

    /// <summary>
    /// The phone's one radio. It starts enabled; turning it off drops every open link.
    /// </summary>
    public class BluetoothAdapter
    {
        private readonly List<BluetoothGatt> links = new List<BluetoothGatt>();
        private volatile bool isEnabled = true;

        public static BluetoothAdapter DefaultAdapter { get; } = new BluetoothAdapter();

        private BluetoothAdapter()
        {
            Scanner = new BluetoothLeScanner(this);
        }

        public bool IsEnabled { get { return isEnabled; } }

        internal BluetoothLeScanner Scanner { get; }

        // As on Android, there is no scanner while the radio is off.
        public BluetoothLeScanner BluetoothLeScanner { get { return isEnabled ? Scanner : null; } }

        public bool Enable()
        {
            isEnabled = true;
            return true;
        }

        public bool Disable()
        {
            isEnabled = false;

            BluetoothGatt[] open;
            lock (links)
                open = links.ToArray();
            foreach (BluetoothGatt gatt in open)
                gatt.Drop(GattStatus.Success);
            return true;
        }

        internal void Track(BluetoothGatt gatt)
        {
            lock (links)
                links.Add(gatt);
        }

        internal void Untrack(BluetoothGatt gatt)
        {
            lock (links)
                links.Remove(gatt);
        }
    }

    public class BluetoothDevice
    {
        internal IGattPeripheral Peripheral { get; }

        internal BluetoothDevice(IGattPeripheral peripheral, string name, string address, Bond bondState)
        {
            Peripheral = peripheral;
            Name = name;
            Address = address;
            BondState = bondState;
        }

        public string Name { get; }
        public string Address { get; }
        public Bond BondState { get; }

        /// <summary>
        /// Starts connecting; the callback hears OnConnectionStateChange when the link is up. With
        /// the radio off, or the device gone from the air, it never comes.
        /// </summary>
        public BluetoothGatt ConnectGatt(Android.Content.Context context, bool autoConnect, BluetoothGattCallback callback)
        {
            BluetoothGatt gatt = new BluetoothGatt(this, callback);
            if (BluetoothAdapter.DefaultAdapter.IsEnabled && Air.IsAdvertising(Peripheral))
                gatt.Open();
            return gatt;
        }
    }

    public abstract class BluetoothGattCallback
    {
        public virtual void OnConnectionStateChange(BluetoothGatt gatt, [GeneratedEnum] GattStatus status, [GeneratedEnum] ProfileState newState) { }
        public virtual void OnServicesDiscovered(BluetoothGatt gatt, [GeneratedEnum] GattStatus status) { }
        public virtual void OnCharacteristicChanged(BluetoothGatt gatt, BluetoothGattCharacteristic characteristic) { }
        public virtual void OnCharacteristicRead(BluetoothGatt gatt, BluetoothGattCharacteristic characteristic, [GeneratedEnum] GattStatus status) { }
    }

    /// <summary>
    /// One GATT client link to a peripheral. A characteristic is notified to the app only when the
    /// app has turned its notifications on (SetCharacteristicNotification) and written its CCCD
    /// with notifications enabled.
    /// </summary>
    public class BluetoothGatt
    {
        private readonly BluetoothGattCallback callback;
        private readonly CallbackQueue queue;
        private readonly HashSet<UUID> notifying = new HashSet<UUID>();
        private readonly HashSet<UUID> subscribed = new HashSet<UUID>();
        private List<BluetoothGattService> services = new List<BluetoothGattService>();
        private bool connected;

        internal BluetoothGatt(BluetoothDevice device, BluetoothGattCallback callback)
        {
            Device = device;
            this.callback = callback;
            queue = new CallbackQueue("GATT " + device.Address);
        }

        public BluetoothDevice Device { get; }

        private bool IsConnected
        {
            get { lock (notifying) return connected; }
        }

        internal void Open()
        {
            lock (notifying)
                connected = true;
            BluetoothAdapter.DefaultAdapter.Track(this);
            Device.Peripheral.Connected(this);
            queue.Post(() => callback.OnConnectionStateChange(this, GattStatus.Success, ProfileState.Connected));
        }

        public bool DiscoverServices()
        {
            if (!IsConnected)
                return false;

            IGattPeripheral peripheral = Device.Peripheral;
            queue.Post(() =>
            {
                BluetoothGattService service = new BluetoothGattService(peripheral.Service,
                    peripheral.Characteristics.Select(uuid => new BluetoothGattCharacteristic(uuid)));
                services = new List<BluetoothGattService> { service };
                callback.OnServicesDiscovered(this, GattStatus.Success);
            });
            return true;
        }

        /// <summary>
        /// Null until the services are discovered, or when the device does not offer it.
        /// </summary>
        public BluetoothGattService GetService(UUID uuid)
        {
            return services.FirstOrDefault(s => s.Uuid.Equals(uuid));
        }

        public bool SetCharacteristicNotification(BluetoothGattCharacteristic characteristic, bool enable)
        {
            lock (notifying)
            {
                if (enable)
                    notifying.Add(characteristic.Uuid);
                else
                    notifying.Remove(characteristic.Uuid);
            }
            return true;
        }

        /// <summary>
        /// A CCCD write turns the peripheral's notifications of that characteristic on (bit 0 set)
        /// or off.
        /// </summary>
        public bool WriteDescriptor(BluetoothGattDescriptor descriptor)
        {
            byte[] value = descriptor.GetValue();
            lock (notifying)
            {
                if (!connected || value == null)
                    return false;

                if (descriptor.Uuid.Equals(BluetoothGattDescriptor.ClientCharacteristicConfig))
                {
                    if (value.Length > 0 && (value[0] & 0x01) != 0)
                        subscribed.Add(descriptor.Characteristic.Uuid);
                    else
                        subscribed.Remove(descriptor.Characteristic.Uuid);
                }
            }
            return true;
        }

        /// <summary>
        /// Hands the characteristic's value to the peripheral; false when the link is down.
        /// </summary>
        public bool WriteCharacteristic(BluetoothGattCharacteristic characteristic)
        {
            byte[] value = characteristic.GetValue();
            if (!IsConnected || value == null)
                return false;

            Device.Peripheral.Written(this, characteristic.Uuid, (byte[])value.Clone());
            return true;
        }

        public void Disconnect()
        {
            Drop(GattStatus.Success);
        }

        /// <summary>
        /// Releases the link; callbacks not yet delivered are dropped.
        /// </summary>
        public void Close()
        {
            Drop(GattStatus.Success);
            queue.Stop();
        }

        /// <summary>
        /// Called by the peripheral: the value reaches the app if its notifications are on.
        /// </summary>
        internal void Notify(UUID characteristicUuid, byte[] value)
        {
            lock (notifying)
            {
                if (!connected || !notifying.Contains(characteristicUuid) || !subscribed.Contains(characteristicUuid))
                    return;
            }

            queue.Post(() =>
            {
                BluetoothGattCharacteristic characteristic = services.SelectMany(s => s.Characteristics)
                    .FirstOrDefault(c => c.Uuid.Equals(characteristicUuid));
                if (characteristic == null)
                    return;
                characteristic.SetValue(value);
                callback.OnCharacteristicChanged(this, characteristic);
            });
        }

        /// <summary>
        /// The link goes down (the app, the radio or the peripheral ended it); the app hears
        /// Disconnected with the given status.
        /// </summary>
        internal void Drop(GattStatus status)
        {
            lock (notifying)
            {
                if (!connected)
                    return;
                connected = false;
                notifying.Clear();
                subscribed.Clear();
            }
            BluetoothAdapter.DefaultAdapter.Untrack(this);
            Device.Peripheral.Disconnected(this);
            queue.Post(() => callback.OnConnectionStateChange(this, status, ProfileState.Disconnected));
        }
    }

    public class BluetoothGattService
    {
        internal BluetoothGattService(UUID uuid, IEnumerable<BluetoothGattCharacteristic> characteristics)
        {
            Uuid = uuid;
            Characteristics = characteristics.ToList();
        }

        public UUID Uuid { get; }
        internal IList<BluetoothGattCharacteristic> Characteristics { get; }

        public BluetoothGattCharacteristic GetCharacteristic(UUID uuid)
        {
            return Characteristics.FirstOrDefault(c => c.Uuid.Equals(uuid));
        }
    }

    /// <summary>
    /// Each characteristic carries the one CCCD descriptor.
    /// </summary>
    public class BluetoothGattCharacteristic
    {
        private readonly BluetoothGattDescriptor descriptor;
        private byte[] value;

        internal BluetoothGattCharacteristic(UUID uuid)
        {
            Uuid = uuid;
            descriptor = new BluetoothGattDescriptor(BluetoothGattDescriptor.ClientCharacteristicConfig, this);
        }

        public UUID Uuid { get; }

        public byte[] GetValue()
        {
            return value;
        }

        public bool SetValue(byte[] value)
        {
            this.value = value;
            return true;
        }

        public BluetoothGattDescriptor GetDescriptor(UUID uuid)
        {
            return descriptor.Uuid.Equals(uuid) ? descriptor : null;
        }
    }

    public class BluetoothGattDescriptor
    {
        internal static readonly UUID ClientCharacteristicConfig = UUID.FromString("00002902-0000-1000-8000-00805f9b34fb");

        public static IList<byte> EnableNotificationValue { get; } = Array.AsReadOnly(new byte[] { 0x01, 0x00 });
        public static IList<byte> DisableNotificationValue { get; } = Array.AsReadOnly(new byte[] { 0x00, 0x00 });

        private byte[] value;

        internal BluetoothGattDescriptor(UUID uuid, BluetoothGattCharacteristic characteristic)
        {
            Uuid = uuid;
            Characteristic = characteristic;
        }

        public UUID Uuid { get; }
        public BluetoothGattCharacteristic Characteristic { get; }

        public byte[] GetValue()
        {
            return value;
        }

        public bool SetValue(byte[] value)
        {
            this.value = value;
            return true;
        }
    }
}
