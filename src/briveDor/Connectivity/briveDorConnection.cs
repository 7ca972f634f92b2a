/*
 * Wraps a port and a protocol API to run request and response exchanges with the controller. Each
 * request goes through SendAndWait. It holds a one-slot semaphore, records the reply type it
 * expects, sends the bytes and blocks on an AutoResetEvent. OnDataReceived, fed by the port's data
 * event, stores a matching ParamSet and signals that event. Firmware updates use this path for the
 * header, then let OnDataReceived answer block requests on its own until a closing reply arrives.
 * Instances come only from the static Connect, and Dispose detaches from the port and ends pending
 * retries.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Diagnostics;
using System.Reflection;
using briveDor.Parameters;
using Android.Bluetooth;
using Android;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Acr.UserDialogs;
using Xamarin.Forms;
using Rg.Plugins.Popup.Services;

namespace briveDor.Connectivity
{
    public class briveDorConnection : IDisposable
    {
        /// <summary>
        /// Bounds both the timeout retries in SendAndWait and the failCount comparison in
        /// OnDataReceived.
        /// </summary>
        const int NUM_TRIES = 8;

        IiDriveAPI api;
        IiDrivePort port;
        /// <summary>
        /// Filter for OnDataReceived: null when nothing is pending, a concrete type during a
        /// SendAndWait call, and typeof(ParamSet) as a match-anything value during the firmware
        /// block phase.
        /// </summary>
        Type expectedParamSet;

        /// <summary>
        /// Signalled by OnDataReceived once receivedParamSet holds a reply; being auto-reset, each
        /// successful WaitOne consumes one signal.
        /// </summary>
        AutoResetEvent transactionInProgressEvent = new AutoResetEvent(false);
        /// <summary>
        /// Allows one SendAndWait transaction at a time, since all of them share expectedParamSet,
        /// receivedParamSet and the event.
        /// </summary>
        SemaphoreSlim semaphore = new SemaphoreSlim(1);
        ParamSet receivedParamSet;
        /// <summary>
        /// Last firmware block number sent; each new request is compared with it to spot a repeat.
        /// </summary>
        int currFWBlock;
        int failCount;
        byte[] paddedFirmwareImage;
        Task currSendTask;

        public string Name { get; private set; }
        /// <summary>
        /// These delegate to the port, which Dispose sets to null, so they throw
        /// NullReferenceException after disposal.
        /// </summary>
        public bool IsConnected { get { return port.IsConnected; } }
        public PortType PortType { get { return port.PortType; } }
        public string PortName { get { return port.PortName; } }

        #region Event Hooks
        bool disposedValue = false;

        /// <summary>
        /// Private so callers go through Connect; it subscribes to the port's data before the port
        /// is connected.
        /// </summary>
        briveDorConnection(IiDrivePort port, IiDriveAPI api)
        {
            this.api = api;
            this.port = port;
            this.port.OnDataReceived += OnDataReceived;
            
            expectedParamSet = null;
        }
        #endregion
        #region Properties
        /// <summary>
        /// Reads and replaces the port's own handler rather than keeping a separate one, so
        /// assigning here overwrites whatever the port held.
        /// </summary>
        public EventHandler<ConnectionEventArgs> OnConnectionStatusChanged
        {
            get
            {
                return port.OnConnectionStatusChanged;
            }
            set
            {
                port.OnConnectionStatusChanged = value;
            }
        }

        public bool BTMouseVectorSupported
        {
            get
            {
                // A Bluetooth port type is taken to mean the port derives from
                // IiDriveBluetooth_Base; any other port reports false.
                if (port.PortType == PortType.BLUETOOTH)
                    return ((IiDriveBluetooth_Base)port).BTMouseVectorSupported;
                return false;
            }
        }

        public bool BTChairVectorSupported
        {
            get
            {
                if (port.PortType == PortType.BLUETOOTH)
                    return ((IiDriveBluetooth_Base)port).BTChairVectorSupported;
                return false;
            }
        }

        #endregion;

        #region Public Methods
        /// <summary>
        /// The handler is attached in the constructor before port.Connect runs, so data arriving
        /// during connection is already parsed.
        /// </summary>
        public static async Task<briveDorConnection> Connect(IiDrivePort port, IiDriveAPI api)
        {
            briveDorConnection conn = new briveDorConnection(port, api);
            await port.Connect();
            return conn;
        }

        public async Task<PortConfigurationParamSet> GetPortConf(Channel ch)
        {
            if (!port.IsConnected)
                throw new InvalidOperationException("Port is closed");

            // The channel selects which port configuration the controller returns, so this set
            // cannot go through GetParamSet.
            byte[] cmd = api.CreateGetPortConfigurationParamSetCmd(ch);
            PortConfigurationParamSet ps = await SendAndWait<PortConfigurationParamSet>(cmd).ConfigureAwait(false);

            return ps;
        }

        public async Task SetParamSet(ParamSet paramSet)
        {
            if (!port.IsConnected)
                throw new InvalidOperationException("Port is closed");

            SimpleParamSet response;
            try
            {
                byte[] data = api.CreateSetParamSetCmd(paramSet);
                response = await SendAndWait<SimpleParamSet>(data).ConfigureAwait(false);
            }
            catch (System.Exception e)
            {
                // Clears the expected type so it does not linger after the failed exchange.
                expectedParamSet = null;
                throw e;
            }

            // A NACK reply means the controller refused the set and is reported as NackException.
            if (response.Type == SimpleResponseType.NACK)
            {
                expectedParamSet = null;
                throw new NackException();
            }
        }
        public async Task<T> GetParamSet<T>() where T : ParamSet
        {
            if (!port.IsConnected)
                throw new InvalidOperationException("Port is closed");

            // T must declare a public static Name property holding its ParamSetName; without one
            // GetProperty returns null and this line throws NullReferenceException.
            ParamSetName name = (ParamSetName)typeof(T).GetProperty("Name").GetValue(null);
            if (name == ParamSetName.PORTCONF)
                throw new InvalidOperationException("You must use GetPortConfiguration because the channel number must be specified.");

            byte[] cmd = api.CreateGetParamSetCmd(name);
            T ps = await SendAndWait<T>(cmd).ConfigureAwait(false);

            return ps;
        }

        public async Task AddMouseEventHandler(EventHandler<MouseEventArgs> evt)
        {
            // Mouse and chair-vector handlers live on the Bluetooth port; every other port type
            // throws NotSupportedException here and in the three methods below.
            if(port is IiDriveBluetooth_Base)
            {
                await((IiDriveBluetooth_Base)port).AddMouseEventHandler(evt);
            }
            else
            {
                throw new NotSupportedException("Mouse events are only supported via Bluetooth.");
            }
        }

        public async Task RemoveMouseEventHandler(EventHandler<MouseEventArgs> evt)
        {
            if (port is IiDriveBluetooth_Base)
            {
                await ((IiDriveBluetooth_Base)port).RemoveMouseEventHandler(evt);
            }
            else
            {
                throw new NotSupportedException("Mouse events are only supported via Bluetooth.");
            }
        }

        public async Task AddChairVectorEventHandler(EventHandler<ChairEventArgs> evt)
        {
            if (port is IiDriveBluetooth_Base)
            {
                await ((IiDriveBluetooth_Base)port).AddChairVectorEventHandler(evt);
            }
            else
            {
                throw new NotSupportedException("Chair Vector events are only supported via Bluetooth.");
            }
        }

        public async Task RemoveChairVectorEventHandler(EventHandler<ChairEventArgs> evt)
        {
            if (port is IiDriveBluetooth_Base)
            {
                await ((IiDriveBluetooth_Base)port).RemoveChairVectorEventHandler(evt);
            }
            else
            {
                throw new NotSupportedException("Chair Vector events are only supported via Bluetooth.");
            }
        }

        /// <summary>
        /// Sends the update header and answers the block request that replies to it, then
        /// OnDataReceived answers each further block request the controller makes. Returns true
        /// only if the final reply is an ACK within seven minutes.
        /// </summary>
        public async Task<bool> UpdateFirmware(byte[] firmwareImage)
        {
            // Firmware image is padded to a multiple of 512
            paddedFirmwareImage = new byte[((firmwareImage.Length/FirmwareUpdateParamSet.BLOCK_SIZE + 1) * FirmwareUpdateParamSet.BLOCK_SIZE)];
            // Bytes past the image stay zero; with a 512-byte block, a 1000-byte image yields
            // (1000 / 512 + 1) * 512 = 1024 bytes, so 24 zero bytes follow it.
            Array.Copy(firmwareImage, paddedFirmwareImage, firmwareImage.Length);
            currFWBlock = 0;

            FirmwareUpdateParamSet fws = new FirmwareUpdateParamSet(paddedFirmwareImage);
            byte[] cmd = api.CreateSetParamSetCmd(fws);

            // The header goes through SendAndWait with the block-request type expected, so the
            // controller's first request is returned here instead of being answered by
            // OnDataReceived.
            FirmwareBlockRequestParamSet request = await SendAndWait<FirmwareBlockRequestParamSet>(cmd).ConfigureAwait(false);
            // Clears any stray signal so only a reply after the first block is sent ends the wait
            // below.
            transactionInProgressEvent.Reset();

            currFWBlock = request.FirmwareBlockNum;
            // From here on any ParamSet passes the filter; block requests are answered in
            // OnDataReceived and any other reply signals the event.
            expectedParamSet = typeof(ParamSet);
            await port.Send(api.CreateSetParamSetCmd(new FirmwareBlockParamSet(paddedFirmwareImage, (ushort)currFWBlock))).ConfigureAwait(false);

            // WaitOne blocks, so it runs on a pool thread; it gives false after seven minutes
            // without a final reply.
            if (!await Task.Run(() => {
                return transactionInProgressEvent.WaitOne(new TimeSpan(0, 7, 0)); }))
                return false;

            // The final reply is cast to SimpleParamSet, so it is expected to be an ACK or NACK
            // response.
            if (((SimpleParamSet)receivedParamSet).Type == SimpleResponseType.ACK)
                return true;

            return false;
        }
        #endregion;

        #region Private Methods
        /// <summary>
        /// Sends cmd and waits for a reply of type T, resending up to NUM_TRIES times whenever the
        /// port's timeout passes. With Timeout_ms at 1000, an unanswered command gives up after 8
        /// waits, about 8 seconds, or about 40 seconds for a $FWB command.
        /// </summary>
        async Task<T> SendAndWait<T>(byte[] cmd) where T : ParamSet
        {
            await semaphore.WaitAsync();

            int tries = 0;
            try
            {
                // Disposal stops further resends; the loop then falls through to the timeout.
                while (!disposedValue && tries < NUM_TRIES)
                {
                    // Set before sending so a fast reply already meets the right filter.
                    expectedParamSet = typeof(T);
                    transactionInProgressEvent.Reset();
                    await port.Send(cmd).ConfigureAwait(false);

                    // The first four bytes name the command, so cmd must be at least four bytes
                    // long.
                    string cmdStr = Encoding.ASCII.GetString(cmd, 0, 4);
                    uint timeout_ms = (cmdStr == "$FWB") ? port.Timeout_ms * 5 : port.Timeout_ms;
                    
                    if (!transactionInProgressEvent.WaitOne((int)timeout_ms))
                    {
                        // Only the first timeout opens the reconnecting dialog; a later reply, the
                        // final timeout or an InvalidOperationException closes it.
                        if (tries == 0)
                            UserDialogs.Instance.ShowLoading((string)Xamarin.Forms.Application.Current.Resources["comm_reconnecting_message"]);

                        tries++;
                    }
                    else
                    {
                        if (tries > 0)
                            UserDialogs.Instance.HideLoading();

                        // A NACK reply throws NackException whatever type was expected.
                        if (receivedParamSet.GetType() == typeof(SimpleParamSet))
                        {
                            if (((SimpleParamSet)receivedParamSet).Type == SimpleResponseType.NACK)
                                throw new NackException();
                        }

                        expectedParamSet = null;
                        return (T)receivedParamSet;
                    }
                }
                expectedParamSet = null;
                UserDialogs.Instance.HideLoading();
                throw new TimeoutException("Operation timed out.");
            }
            catch (InvalidOperationException e)
            {
                // An InvalidOperationException from this exchange is rethrown as TimeoutException
                // with the same message.
                if (tries > 0)
                    UserDialogs.Instance.HideLoading();
                throw new TimeoutException(e.Message);
            }
            finally
            {
                // Released on every exit, including NackException, so the next transaction can
                // start.
                semaphore.Release();
            }
        }
        #endregion;

        #region Event Handlers
        /// <summary>
        /// Runs for every chunk the port reports; when ParseReceivedData returns null nothing
        /// happens.
        /// </summary>
        private async void OnDataReceived(object sender, DataReceivedEventArgs e)
        {
            List<ParamSet> paramSets = api.ParseReceivedData(e.Data);
            if (paramSets != null)
            {
                foreach (ParamSet p in paramSets)
                {
                    // Accepts the expected type, any SimpleParamSet, any block request, or
                    // anything at all while expectedParamSet is typeof(ParamSet).
                    if (
                        (p.GetType() == expectedParamSet
                       || p.GetType() == typeof(SimpleParamSet)
                       || expectedParamSet == typeof(ParamSet)
                       || p.GetType() == typeof(FirmwareBlockRequestParamSet))
                        )
                    {
                        // A block request that no SendAndWait is waiting for is answered here with
                        // the requested block instead of waking a waiter, which keeps the firmware
                        // transfer going without UpdateFirmware.
                        if (p.GetType() == typeof(FirmwareBlockRequestParamSet) && expectedParamSet != typeof(FirmwareBlockRequestParamSet))
                        {
                            int newFWBlock = ((FirmwareBlockRequestParamSet)(p)).FirmwareBlockNum;

                            // The same number twice in a row means the controller asked again;
                            // ShouldResendMessage is set on the port in that case.
                            if(currFWBlock == newFWBlock)
                                port.ShouldResendMessage = true;

                            currFWBlock = newFWBlock;
                            receivedParamSet = p;
                            // failCount restarts with every new block request.
                            failCount = 0;
                                                            
                            FirmwareBlockParamSet fwbp = new FirmwareBlockParamSet(paddedFirmwareImage, (ushort)currFWBlock);
                            byte[] cmd = api.CreateSetParamSetCmd(fwbp);
                                                        
                            try
                            {
                                // Kept as match-anything so the next block request or the final
                                // reply is accepted.
                                expectedParamSet = typeof(ParamSet);
                                currSendTask = port.Send(cmd);
                                await currSendTask;
                            }
                            catch (System.Exception s)
                            {
                                if (failCount < NUM_TRIES)
                                    failCount++;
                                else
                                    transactionInProgressEvent.Set();
                            }
                        }
                        else
                        {
                            // Any other accepted ParamSet becomes the reply and wakes the waiter,
                            // including the final reply during a firmware update.
                            receivedParamSet = p;
                            transactionInProgressEvent.Set();
                        }
                    }
                }
            }
        } 
        #endregion;

        #region IDisposable Support

        /// <summary>
        /// Only the first call has effect; disposedValue then also ends SendAndWait's retry loop.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    port.OnDataReceived -= OnDataReceived;
                    if (port.IsConnected)
                        port.Disconnect();

                   // Closes the reconnecting dialog in case a SendAndWait was retrying.
                   UserDialogs.Instance.HideLoading();
                }

                port = null;
                api = null;

                disposedValue = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
        }
        #endregion
    }
}
