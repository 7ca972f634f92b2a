/*
 * Finds controllers by Bluetooth LE scan and opens connections to them by device name. A scan
 * callback adds each named device advertising the expected service to a dictionary it shares with
 * the watcher. A background loop compares that dictionary's names with the last snapshot every
 * second and raises PortAddedOrRemoved when they differ. Connect looks a name up, wraps the device
 * in a Bluetooth port, connects it with briveDorAPI_v2 and builds a briveDor from the connection.
 * Instances come from Create, which starts the loop, and Dispose stops the loop and waits for it
 * to finish.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Android.Bluetooth;
using Android.OS;
using Android.Bluetooth.LE;
using Android.Runtime;
using Android;
using Android.App;
using Android.Content;
using Java.Util;
using System.Linq;
using Xamarin.Forms;
using Rg.Plugins.Popup.Services;

namespace briveDor.Connectivity
{
    public class PortAddedOrRemovedEventArgs : EventArgs
    {
        public IReadOnlyList<string> CurrentPorts;
        public IReadOnlyList<string> AddedPorts;
        public IReadOnlyList<string> RemovedPorts;

        public PortAddedOrRemovedEventArgs(IReadOnlyList<string> currentPorts, IReadOnlyList<string> addedPorts, IReadOnlyList<string> removedPorts)
        {
            this.CurrentPorts = currentPorts;
            this.AddedPorts = addedPorts;
            this.RemovedPorts = removedPorts;
        }
    }

    public class briveDorPortWatcher : IDisposable
    {
        /// <summary>
        /// Raised from inside the watcher loop with the new snapshot and the names added and
        /// removed since the previous one.
        /// </summary>
        public EventHandler<PortAddedOrRemovedEventArgs> PortAddedOrRemoved;
        /// <summary>
        /// Cold outer task whose result is the running async loop; Dispose waits on that inner
        /// task.
        /// </summary>
        Task<Task> watcher;

        const UInt16 USB_VID = 0x03EB;
		const UInt16 USB_PID = 0x0268;

        /// <summary>
        /// Names last reported through PortAddedOrRemoved.
        /// </summary>
        List<string> currentPorts;

        /// <summary>
        /// Device name to device, filled by the scan callback and locked by every reader and
        /// writer.
        /// </summary>
        Dictionary<string, BluetoothDevice> currentDevices;
        Guid BLE_SHIELD_SERVICE = new Guid("713D2800-503E-4C75-BA94-3148F18D941E");

        BluetoothAdapter adapter;
        BluetoothLeScanner scanner;
        briveDorScanCallback scanCallback;

        public IReadOnlyList<string> CurrentPorts
        {
            get
            {
                return currentPorts;
            }
        }

        bool shouldUpdateList = true;
        bool disposedValue = false;

        private briveDorPortWatcher()
        {
            watcher = new Task<Task>(Watcher_Task);
            BluetoothManager bm = (BluetoothManager)Android.App.Application.Context.GetSystemService(Android.App.Application.BluetoothService);
            adapter = bm.Adapter;
        }

        public static async Task<briveDorPortWatcher> Create()
        {
            briveDorPortWatcher pw = new briveDorPortWatcher();

            // Created before the callback, which keeps this same dictionary.
            pw.currentDevices = new Dictionary<string, BluetoothDevice>();
            pw.scanCallback = new briveDorScanCallback(ref pw.currentDevices);
            
            // Starts empty, so the first named devices the scan finds are all reported as added.
            pw.currentPorts = pw.currentDevices.Keys.ToList<string>();
            pw.watcher.Start();

            return pw;
        }

        /// <summary>
        /// Compares the device names against the last snapshot every second. The scan starts once the
        /// adapter has a scanner (it has none while Bluetooth is off) and then runs until the watcher
        /// stops, as Android throttles an app that starts more than five scans in thirty seconds.
        /// Devices are never removed from the dictionary, so RemovedPorts stays empty in practice.
        /// </summary>
        private async Task Watcher_Task()
        {
            do
            {
				if (scanner == null)
				{
					scanner = adapter.BluetoothLeScanner;
					scanner?.StartScan(scanCallback);
				}

				if (currentDevices != null)
				{
					List<string> newPorts;
					lock (currentDevices)
						newPorts = currentDevices.Keys.ToList<string>();

					List<string> addedPorts = newPorts.Except(currentPorts).ToList<string>();
					List<string> removedPorts = currentPorts.Except(newPorts).ToList<string>();

					// Skipped once Dispose has cleared shouldUpdateList, so no event follows
					// disposal.
					if ((addedPorts.Count > 0 || removedPorts.Count > 0) && shouldUpdateList)
					{
						currentPorts = newPorts;

						PortAddedOrRemovedEventArgs eventArgs = new PortAddedOrRemovedEventArgs(currentPorts, addedPorts, removedPorts);

						if (PortAddedOrRemoved != null)
							PortAddedOrRemoved(this, eventArgs);
					}
				}

				await Task.Delay(1000);

            } while (shouldUpdateList);
			scanner?.StopScan(scanCallback);
        }

        /// <summary>
        /// Opens a connection to a device already found by the scan; the name must be one of
        /// CurrentPorts.
        /// </summary>
        public async Task<briveDor> Connect(string deviceName)
        {
            IiDrivePort briveDorPort = await GetPort_Android(deviceName);
            briveDorConnection conn = await briveDorConnection.Connect(briveDorPort, new briveDorAPI_v2());
            return await briveDor.Create(conn);
        }

        private async Task<IiDrivePort> GetPort_Android(string deviceName)
        {
            try
            {
                BluetoothDevice device;
                // An unknown name throws KeyNotFoundException, which ends in ConnectionException
                // like a null entry.
                lock (currentDevices)
                    device = currentDevices[deviceName];
                if (device != null)
                    return new briveDorBluetooth_Android(device);
            }
            catch (KeyNotFoundException)
            { }

            throw new ConnectionException("Port Not Available.");
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    shouldUpdateList = false;
                    // Result returns the inner loop task once Start has run it to its first await.
                    // Wait then blocks until the loop sees the flag after its current one-second
                    // delay, so Dispose can take about a second.
                    watcher.Result.Wait();

                    // Taken under the same lock that the callback and GetPort_Android use.
                    lock (currentDevices)
                        currentDevices.Clear();
                }

                disposedValue = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
        }

        private class briveDorScanCallback : ScanCallback
        {
            Dictionary<string, BluetoothDevice> deviceList;
            Android.OS.ParcelUuid BLE_SHIELD_SERVICE = new Android.OS.ParcelUuid(briveDorBluetooth_Android.BLE_SHIELD_SERVICE);

            /// <summary>
            /// Shares the watcher's dictionary, so results appear in it directly; the scan callback
            /// and the watcher loop lock it, as results come on another thread.
            /// </summary>
            public briveDorScanCallback(ref Dictionary<string, BluetoothDevice> deviceList)
            {
                this.deviceList = deviceList;
            }

            /// <summary>
            /// Keeps only results whose advertisement lists the service UUID and whose device has a
            /// name; the first device seen under a name stays, and later ones with that name are
            /// ignored.
            /// </summary>
            public override void OnScanResult([GeneratedEnum] ScanCallbackType callbackType, ScanResult result)
            {
                base.OnScanResult(callbackType, result);
                if (result.ScanRecord.ServiceUuids != null)
                {
                    if (result.ScanRecord.ServiceUuids.Contains(BLE_SHIELD_SERVICE))
                    {
                        if (result.Device.Name != null)
                        {
                            lock (deviceList)
                            {
                                if (!deviceList.ContainsKey(result.Device.Name))
                                    deviceList.Add(result.Device.Name, result.Device);
                            }
                        }
                    }
                }
            }
        }
    }
}
