// Stand-in for the i-Drive (briveDor) controller itself: a Bluetooth LE peripheral in the
// Android stand-in's air that speaks the controller's wire protocol. Its state is one fields text
// per parameter set (one per channel for PORTCONF), loaded from a plain data file whose lines are
// the wire text "NAME,f1,f2,...".
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Android.Bluetooth;
using Java.Util;

namespace Stubs
{
    public class SimulatedController : IGattPeripheral
    {
        // The shield service and its characteristics (see the app's IiDriveBluetooth_Base)
        private static readonly UUID SERVICE = UUID.FromString("713D2800-503E-4C75-BA94-3148F18D941E");
        private static readonly UUID RX = UUID.FromString("713D2802-503E-4C75-BA94-3148F18D941E");
        private static readonly UUID TX = UUID.FromString("713D2803-503E-4C75-BA94-3148F18D941E");
        private static readonly UUID MOUSE = UUID.FromString("713D2804-503E-4C75-BA94-3148F18D941E");
        private static readonly UUID VECTOR = UUID.FromString("713D2805-503E-4C75-BA94-3148F18D941E");

        // Firmware blocks: "$FWB", block number (2 bytes), 512 data bytes, CRC (2 bytes), '\n'
        private const int BLOCK_SIZE = 512;
        private const int FWB_FRAME_SIZE = 4 + 2 + BLOCK_SIZE + 2 + 1;
        // A block not received within this time is asked for again
        private const int BLOCK_WAIT_MS = 1000;
        // How long the controller's own multi-tap calibration takes
        private const int CALIBRATION_MS = 1000;
        // Android's GATT_CONN_TIMEOUT: the link is lost when the controller goes away
        private const int GATT_CONN_TIMEOUT = 8;

        // Mouse click codes as the MOUSE characteristic carries them (the app's ClickType)
        private static readonly Dictionary<string, byte> CLICK_TYPES = new Dictionary<string, byte>(StringComparer.OrdinalIgnoreCase)
        {
            { "None", 0x00 }, { "NoClick", 0x01 }, { "Single", 0x02 }, { "Right", 0x08 }, { "Double", 0x10 }
        };

        private static int count;

        private readonly object sync = new object();
        private readonly Dictionary<string, string> defaults;
        private Dictionary<string, string> state;
        private readonly Dictionary<BluetoothGatt, List<byte>> links = new Dictionary<BluetoothGatt, List<byte>>();
        private readonly BluetoothDevice device;
        private sbyte mouseX, mouseY;
        private byte mouseClick;

        // Firmware update in progress: the image so far, the block asked for and the header's CRC
        private byte[] fwImage;
        private int fwNextBlock;
        private ushort fwCrc;
        private bool fwCorrupted;
        private Timer fwTimer;
        private Timer calibrationTimer;

        /// <summary>
        /// The last controller started.
        /// </summary>
        public static SimulatedController Current { get; private set; }

        /// <summary>
        /// Test knob: the first arrival of this firmware block in an update fails its check.
        /// </summary>
        public int CorruptBlock { get; set; } = -1;

        /// <summary>
        /// Test knob: false leaves the VECTOR characteristic out of the service, as on a controller
        /// without it. Read when the app discovers the services.
        /// </summary>
        public bool OffersChairVector { get; set; } = true;

        private SimulatedController(Dictionary<string, string> defaults)
        {
            this.defaults = defaults;
            state = new Dictionary<string, string>(defaults);

            int n = Interlocked.Increment(ref count);
            device = new BluetoothDevice(this, state["NAME"], string.Format("C0:FF:EE:00:{0:X2}:{1:X2}", n / 256 % 256, n % 256), Bond.Bonded);
        }

        /// <summary>
        /// Loads the state from the data file and starts advertising under its NAME value. Blank
        /// lines and lines starting with '#' are skipped.
        /// </summary>
        public static SimulatedController Start(string dataFile)
        {
            Dictionary<string, string> values = new Dictionary<string, string>();
            foreach (string raw in File.ReadAllLines(dataFile))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#"))
                    continue;

                string key = KeyOf(line, out string fields);
                if (key == null)
                    throw new FormatException("Not a parameter set line: " + line);
                values[key] = fields;
            }
            if (!values.ContainsKey("NAME"))
                throw new FormatException("The data file has no NAME line.");

            SimulatedController controller = new SimulatedController(values);
            Air.Advertise(controller);
            Current = controller;
            return controller;
        }

        /// <summary>
        /// Stops advertising; open links are lost as when a device goes out of range, or with the
        /// GATT status given (e.g. 19, the controller ended the link).
        /// </summary>
        public void Stop(int status = GATT_CONN_TIMEOUT)
        {
            Air.Withdraw(this);

            BluetoothGatt[] open;
            lock (sync)
            {
                open = links.Keys.ToArray();
                fwTimer?.Dispose();
                calibrationTimer?.Dispose();
            }
            foreach (BluetoothGatt link in open)
                link.Drop((GattStatus)status);
        }

        /// <summary>
        /// The fields text of a set, e.g. Get("VOLTAGE") = "12000"; PORTCONF by channel,
        /// Get("PORTCONF1") = "1,min,deadBandLow,center,deadBandHigh,max". Null for an unknown name.
        /// </summary>
        public string Get(string name)
        {
            lock (sync)
                return state.TryGetValue(name, out string fields) ? fields : null;
        }

        /// <summary>
        /// Sets the state from a line "NAME,f1,f2,..." as a SET would, without answering.
        /// "MOUSE,x,y,click" (x, y in -100..100, click a ClickType name or number) sets the mouse
        /// vector instead.
        /// </summary>
        public void Apply(string line)
        {
            lock (sync)
            {
                string[] parts = line.Trim().Split(',');
                if (parts[0] == "MOUSE" && parts.Length == 4)
                {
                    SetMouse(parts);
                    return;
                }

                string key = KeyOf(line.Trim(), out string fields);
                if (key == null || !state.ContainsKey(key))
                    throw new ArgumentException("Unknown parameter set: " + line);
                if (!Store(key, fields))
                    throw new ArgumentException("Malformed MAPPED: " + line);
            }
        }

        #region IGattPeripheral

        BluetoothDevice IGattPeripheral.Device { get { return device; } }
        UUID IGattPeripheral.Service { get { return SERVICE; } }
        UUID[] IGattPeripheral.Characteristics { get { return OffersChairVector ? new[] { RX, TX, MOUSE, VECTOR } : new[] { RX, TX, MOUSE }; } }

        void IGattPeripheral.Connected(BluetoothGatt link)
        {
            lock (sync)
                links[link] = new List<byte>();
        }

        void IGattPeripheral.Disconnected(BluetoothGatt link)
        {
            lock (sync)
                links.Remove(link);
        }

        /// <summary>
        /// TX bytes are a stream: frames are cut out of it as they complete.
        /// </summary>
        void IGattPeripheral.Written(BluetoothGatt link, UUID characteristic, byte[] value)
        {
            if (!characteristic.Equals(TX))
                return;

            lock (sync)
            {
                if (!links.TryGetValue(link, out List<byte> buffer))
                    return;
                buffer.AddRange(value);

                while (true)
                {
                    // Anything before a '$' is noise
                    int start = buffer.IndexOf((byte)'$');
                    if (start < 0)
                    {
                        buffer.Clear();
                        return;
                    }
                    buffer.RemoveRange(0, start);

                    if (StartsWithFWB(buffer))
                    {
                        if (buffer.Count < FWB_FRAME_SIZE)
                            return;
                        byte[] frame = buffer.GetRange(0, FWB_FRAME_SIZE).ToArray();
                        buffer.RemoveRange(0, FWB_FRAME_SIZE);
                        OnFirmwareBlock(link, frame);
                    }
                    else if (buffer.Count < 4 && "$FWB".StartsWith(Encoding.ASCII.GetString(buffer.ToArray()), StringComparison.Ordinal))
                    {
                        // May yet become a firmware block
                        return;
                    }
                    else
                    {
                        int end = buffer.IndexOf((byte)'\n');
                        if (end < 0)
                            return;
                        string text = Encoding.ASCII.GetString(buffer.GetRange(1, end - 1).ToArray());
                        buffer.RemoveRange(0, end + 1);
                        OnTextFrame(link, text.TrimEnd('\r'));
                    }
                }
            }
        }

        #endregion

        /// <summary>
        /// One text frame without '$' and '\n': "GET,NAME", "GET,PORTCONF,n", "SET,NAME,fields".
        /// </summary>
        private void OnTextFrame(BluetoothGatt link, string text)
        {
            string[] parts = text.Split(',');

            if (parts[0] == "GET")
            {
                // "GET,NAME", or "GET,PORTCONF,n" for one channel
                string key = parts.Length == 2 && !parts[1].StartsWith("PORTCONF") ? parts[1]
                    : parts.Length == 3 && parts[1] == "PORTCONF" ? "PORTCONF" + parts[2] : null;
                if (key != null && state.TryGetValue(key, out string fields))
                {
                    Send(link, parts[1] + "," + fields);
                    return;
                }
            }
            else if (parts[0] == "SET" && parts.Length >= 2)
            {
                if (parts[1] == "DEFAULT" && parts.Length == 2)
                {
                    state = new Dictionary<string, string>(defaults);
                    Send(link, "ACK");
                    return;
                }
                if (parts[1] == "FWU" && parts.Length == 4
                    && int.TryParse(parts[2], out int blocks) && blocks > 0
                    && ushort.TryParse(parts[3], out ushort crc))
                {
                    StartFirmwareUpdate(link, blocks, crc);
                    return;
                }

                string key = KeyOf(text.Substring(4), out string fields);
                if (key != null && state.ContainsKey(key) && Store(key, fields))
                {
                    Send(link, "ACK");
                    return;
                }
            }

            Send(link, "NACK");
        }

        /// <summary>
        /// Stores a set's fields. A changed MAPPED is notified on VECTOR (false, nothing stored, when
        /// it does not parse); MULTITAP set to CALIBRATE calibrates for a moment and then reads
        /// ENABLED.
        /// </summary>
        private bool Store(string key, string fields)
        {
            state.TryGetValue(key, out string old);

            if (key == "MAPPED")
            {
                // [leftRight/100, forwardReverse/100, modeActive, safetyActive]
                string[] f = fields.Split(',');
                if (f.Length != 4 || !int.TryParse(f[0], out int forwardReverse) || !int.TryParse(f[1], out int leftRight))
                    return false;

                state[key] = fields;
                if (fields != old)
                {
                    byte[] vector = new byte[]
                    {
                        (byte)(sbyte)(leftRight / 100),
                        (byte)(sbyte)(forwardReverse / 100),
                        (byte)(f[2] == "ENABLED" ? 1 : 0),
                        (byte)(f[3] == "ENABLED" ? 1 : 0)
                    };
                    NotifyAll(VECTOR, vector);
                }
                return true;
            }

            state[key] = fields;
            if (key == "MULTITAP" && fields.EndsWith(",CALIBRATE"))
            {
                calibrationTimer?.Dispose();
                calibrationTimer = new Timer(_ =>
                {
                    lock (sync)
                    {
                        string multiTap = state["MULTITAP"];
                        if (multiTap.EndsWith(",CALIBRATE"))
                            state["MULTITAP"] = multiTap.Substring(0, multiTap.Length - "CALIBRATE".Length) + "ENABLED";
                    }
                }, null, CALIBRATION_MS, Timeout.Infinite);
            }
            return true;
        }

        private void SetMouse(string[] parts)
        {
            sbyte x = sbyte.Parse(parts[1]);
            sbyte y = sbyte.Parse(parts[2]);
            if (x < -100 || x > 100 || y < -100 || y > 100)
                throw new ArgumentOutOfRangeException("MOUSE", "x and y must be in -100..100");
            if (!CLICK_TYPES.TryGetValue(parts[3], out byte click))
                click = byte.Parse(parts[3]);

            if (x != mouseX || y != mouseY || click != mouseClick)
            {
                mouseX = x;
                mouseY = y;
                mouseClick = click;
                NotifyAll(MOUSE, new byte[] { (byte)x, (byte)y, click });
            }
        }

        #region Firmware update

        private void StartFirmwareUpdate(BluetoothGatt link, int blocks, ushort crc)
        {
            fwImage = new byte[blocks * BLOCK_SIZE];
            fwCrc = crc;
            fwNextBlock = 0;
            fwCorrupted = false;
            AskForBlock(link);
        }

        /// <summary>
        /// Asks for the next block, and again each time it does not arrive in time.
        /// </summary>
        private void AskForBlock(BluetoothGatt link)
        {
            int block = fwNextBlock;
            fwTimer?.Dispose();
            fwTimer = new Timer(_ =>
            {
                lock (sync)
                {
                    if (fwImage != null && fwNextBlock == block && links.ContainsKey(link))
                        AskForBlock(link);
                }
            }, null, BLOCK_WAIT_MS, Timeout.Infinite);

            Send(link, "FBR," + block);
        }

        /// <summary>
        /// An intact block is kept and the next one asked for; a bad one (or one out of turn) is
        /// asked for again. After the last, the whole image's CRC decides ACK or NACK.
        /// </summary>
        private void OnFirmwareBlock(BluetoothGatt link, byte[] frame)
        {
            if (fwImage == null)
            {
                Send(link, "NACK");
                return;
            }

            int block = (frame[4] << 8) | frame[5];
            ushort crc = (ushort)((frame[6 + BLOCK_SIZE] << 8) | frame[7 + BLOCK_SIZE]);
            bool intact = frame[FWB_FRAME_SIZE - 1] == (byte)'\n' && Crc16(frame, 6, BLOCK_SIZE) == crc;

            if (block == CorruptBlock && !fwCorrupted)
            {
                fwCorrupted = true;
                intact = false;
            }

            if (block != fwNextBlock || !intact)
            {
                AskForBlock(link);
                return;
            }

            Array.Copy(frame, 6, fwImage, block * BLOCK_SIZE, BLOCK_SIZE);
            fwNextBlock++;

            if (fwNextBlock * BLOCK_SIZE < fwImage.Length)
            {
                AskForBlock(link);
                return;
            }

            bool ok = Crc16(fwImage, 0, fwImage.Length) == fwCrc;
            fwImage = null;
            fwTimer?.Dispose();
            Send(link, ok ? "ACK" : "NACK");
        }

        /// <summary>
        /// CRC-16/CCITT-FALSE: polynomial 0x1021, initial value 0xFFFF, no reflection, no final xor.
        /// </summary>
        private static ushort Crc16(byte[] data, int offset, int length)
        {
            ushort crc = 0xFFFF;
            for (int i = offset; i < offset + length; i++)
            {
                crc ^= (ushort)(data[i] << 8);
                for (int bit = 0; bit < 8; bit++)
                    crc = (crc & 0x8000) != 0 ? (ushort)((crc << 1) ^ 0x1021) : (ushort)(crc << 1);
            }
            return crc;
        }

        #endregion

        /// <summary>
        /// The state key and fields of a line "NAME,f1,...": PORTCONF lines are keyed by their
        /// channel ("PORTCONF1") and keep it as their first field. Null when there is no name.
        /// </summary>
        private static string KeyOf(string line, out string fields)
        {
            int comma = line.IndexOf(',');
            if (comma <= 0)
            {
                fields = null;
                return null;
            }

            string name = line.Substring(0, comma);
            fields = line.Substring(comma + 1);
            if (name == "PORTCONF")
                return name + fields.Split(',')[0];
            return name.StartsWith("PORTCONF") ? null : name;
        }

        private static bool StartsWithFWB(List<byte> buffer)
        {
            return buffer.Count >= 4 && buffer[0] == '$' && buffer[1] == 'F' && buffer[2] == 'W' && buffer[3] == 'B';
        }

        /// <summary>
        /// Answers on RX, one "$...\n" line per notification.
        /// </summary>
        private static void Send(BluetoothGatt link, string text)
        {
            link.Notify(RX, Encoding.ASCII.GetBytes("$" + text + "\n"));
        }

        private void NotifyAll(UUID characteristic, byte[] value)
        {
            foreach (BluetoothGatt link in links.Keys.ToArray())
                link.Notify(characteristic, value);
        }
    }
}
