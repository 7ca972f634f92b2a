// Stand-in plumbing behind Mono.Android's Bluetooth types (no Android counterpart): the "air"
// where simulated peripherals advertise, the peripheral side of a GATT link, and the thread that
// delivers callbacks as Android's binder thread does.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using Java.Util;

namespace Android.Bluetooth
{
    /// <summary>
    /// The far end of a GATT link: one primary service and its characteristics, each with a CCCD.
    /// </summary>
    internal interface IGattPeripheral
    {
        BluetoothDevice Device { get; }
        UUID Service { get; }
        UUID[] Characteristics { get; }

        void Connected(BluetoothGatt link);
        void Disconnected(BluetoothGatt link);
        void Written(BluetoothGatt link, UUID characteristic, byte[] value);
    }

    /// <summary>
    /// The peripherals now advertising, in the order they started.
    /// </summary>
    internal static class Air
    {
        private static readonly List<IGattPeripheral> advertisers = new List<IGattPeripheral>();

        public static void Advertise(IGattPeripheral peripheral)
        {
            lock (advertisers)
                advertisers.Add(peripheral);
            BluetoothAdapter.DefaultAdapter.Scanner.Advertised(peripheral);
        }

        public static void Withdraw(IGattPeripheral peripheral)
        {
            lock (advertisers)
                advertisers.Remove(peripheral);
        }

        public static bool IsAdvertising(IGattPeripheral peripheral)
        {
            lock (advertisers)
                return advertisers.Contains(peripheral);
        }

        public static IGattPeripheral[] Advertisers
        {
            get
            {
                lock (advertisers)
                    return advertisers.ToArray();
            }
        }
    }

    /// <summary>
    /// One background thread running posted callbacks in order. After Stop, nothing more runs.
    /// </summary>
    internal class CallbackQueue
    {
        private readonly BlockingCollection<Action> actions = new BlockingCollection<Action>();
        private volatile bool stopped;

        public CallbackQueue(string name)
        {
            Thread thread = new Thread(Run) { IsBackground = true, Name = name };
            thread.Start();
        }

        public void Post(Action action)
        {
            lock (actions)
            {
                if (!stopped)
                    actions.Add(action);
            }
        }

        public void Stop()
        {
            lock (actions)
            {
                stopped = true;
                actions.CompleteAdding();
            }
        }

        private void Run()
        {
            foreach (Action action in actions.GetConsumingEnumerable())
            {
                if (stopped)
                    break;
                action();
            }
        }
    }
}
