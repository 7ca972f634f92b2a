// Stand-in for Mono.Android's Android.Bluetooth.LE: the scanner and scan result types and members
// this repo calls. A scan reports each peripheral advertising in the stand-in's air (Air.cs) once,
// on the scanner's own thread, as it is found.
using System.Collections.Generic;
using Android.OS;
using Android.Runtime;

namespace Android.Bluetooth.LE
{
    public enum ScanCallbackType
    {
        AllMatches = 1
    }

    public abstract class ScanCallback
    {
        public virtual void OnScanResult([GeneratedEnum] ScanCallbackType callbackType, ScanResult result) { }
    }

    public class ScanRecord
    {
        internal ScanRecord(IList<ParcelUuid> serviceUuids)
        {
            ServiceUuids = serviceUuids;
        }

        public IList<ParcelUuid> ServiceUuids { get; }
    }

    public class ScanResult
    {
        internal ScanResult(BluetoothDevice device, ScanRecord scanRecord)
        {
            Device = device;
            ScanRecord = scanRecord;
        }

        public BluetoothDevice Device { get; }
        public ScanRecord ScanRecord { get; }
    }

    public class BluetoothLeScanner
    {
        private readonly BluetoothAdapter adapter;
        private readonly CallbackQueue queue = new CallbackQueue("LE scan");
        private readonly HashSet<ScanCallback> scanning = new HashSet<ScanCallback>();

        internal BluetoothLeScanner(BluetoothAdapter adapter)
        {
            this.adapter = adapter;
        }

        /// <summary>
        /// Reports what is advertising now, and then each peripheral that starts advertising, until
        /// the scan is stopped or the radio is off.
        /// </summary>
        public void StartScan(ScanCallback callback)
        {
            lock (scanning)
                scanning.Add(callback);
            Report(callback, Air.Advertisers);
        }

        /// <summary>
        /// A peripheral starts advertising: the running scans hear of it.
        /// </summary>
        internal void Advertised(IGattPeripheral peripheral)
        {
            List<ScanCallback> running;
            lock (scanning)
                running = new List<ScanCallback>(scanning);
            foreach (ScanCallback callback in running)
                Report(callback, new[] { peripheral });
        }

        private void Report(ScanCallback callback, IGattPeripheral[] peripherals)
        {
            queue.Post(() =>
            {
                foreach (IGattPeripheral peripheral in peripherals)
                {
                    lock (scanning)
                    {
                        if (!scanning.Contains(callback) || !adapter.IsEnabled)
                            return;
                    }
                    ScanRecord record = new ScanRecord(new List<ParcelUuid> { new ParcelUuid(peripheral.Service) });
                    callback.OnScanResult(ScanCallbackType.AllMatches, new ScanResult(peripheral.Device, record));
                }
            });
        }

        public void StopScan(ScanCallback callback)
        {
            lock (scanning)
                scanning.Remove(callback);
        }
    }
}
