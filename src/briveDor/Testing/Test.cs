/*
 * Three public runs drive a device step by step, sharing the port, connection and brivedor fields.
 * RunConnectionTests and RuniDriveTests create a fresh connection from the given port, and the
 * helpers and later steps use it. Both reject a port that is already connected or is the same
 * instance currently held, so each run needs a new port object. The device runs mostly read a
 * value, write a changed value and read it back into a local.
 */
using System;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

using Xamarin.Forms;

using briveDor.Connectivity;
using briveDor.Parameters;

namespace briveDor.Testing
{
    /// <summary>
    /// Drives a real device through port, connection and briveDor calls; each run writes settings to
    /// the device.
    /// </summary>
    public class Test
    {
        private IiDrivePort port;
        private briveDorConnection connection;
        private briveDor brivedor;

        /// <summary>
        /// Raised by OnDataReceived and cleared by CanCommunicate before each ping.
        /// </summary>
        private bool didGetResponse = false;

        public Test()
        {
        }

        #region Port Methods

        /// <summary>
        /// The handler is attached before Connect, so data arriving during the connect sets the
        /// flag. The field is cleared afterwards so a later run's "port == this.port" check does
        /// not match a stale instance.
        /// </summary>
        public async Task RunPortTests(IiDrivePort port)
        {
            this.port = port;
            this.port.OnDataReceived += OnDataReceived;

            await port.Connect();

            this.port.OnDataReceived -= OnDataReceived;
            this.port = null;
        }

        /// <summary>
        /// Succeeds if any data event arrives within one second after "$PING\n", whatever its
        /// content. It depends on OnDataReceived being subscribed, which happens only inside
        /// RunPortTests.
        /// </summary>
        private async Task<bool> CanCommunicate()
        {
            didGetResponse = false;
            await port.Send(Encoding.ASCII.GetBytes("$PING\n"));
            await Task.Delay(1000);
            return didGetResponse;
        }

        /// <summary>
        /// Reports success when IsConnected is false immediately after Disconnect returns.
        /// </summary>
        private bool CanDisconnect()
        {
            port.Disconnect();
            return !port.IsConnected;
        }

        private void OnDataReceived(object sender, DataReceivedEventArgs e)
        {
            didGetResponse = true;
        }

        #endregion

        #region Connection Methods

        public async Task RunConnectionTests(IiDrivePort port)
        {
            if (port.IsConnected || port == this.port)
                throw new InvalidOperationException("Must provide a new port instance!");
            this.port = port;

            // Must come first because it assigns the connection field that the next two calls use.
            bool canConnect = await CanUseConnection();

            // The device is put in CONFIG mode before its sip and puff settings are read.
            await connection.SetParamSet(new ModeParamSet(Mode.CONFIG));

            SipNPuff snp = (await connection.GetParamSet<SipNPuffParamSet>()).SipNPuff;
        }

        private async Task<bool> CanUseConnection()
        {
            // Replaces any earlier connection and speaks the v2 text protocol.
            connection = await briveDorConnection.Connect(port, new briveDorAPI_v2());
            return connection.IsConnected;
        }

        /// <summary>
        /// Writes a random RevSpeed and returns true only if the value read back is equal to it.
        /// Random.Next excludes its upper bound, so PositivePercentage.Max itself is never chosen.
        /// </summary>
        private async Task<bool> SetSNP(SipNPuff snp)
        {
            Random r = new Random((int)DateTime.Now.Ticks);
            int val = r.Next(PositivePercentage.Min, PositivePercentage.Max);
            snp.RevSpeed = (PositivePercentage)val;

            await connection.SetParamSet(new SipNPuffParamSet(snp));

            SipNPuff snp2 = (await connection.GetParamSet<SipNPuffParamSet>()).SipNPuff;
            return snp2.RevSpeed == (PositivePercentage)val;
        }

        #endregion

        #region briveDor Methods

        public async Task RuniDriveTests(IiDrivePort port)
        {
            if (port.IsConnected || port == this.port)
                throw new InvalidOperationException("Must provide a new port instance!");
            this.port = port;

            // Creates the connection and brivedor objects. Every later call depends on them, so
            // this has to be the first step.
            await CanCreateiDrive();
            FirmwareVersion fwVer = await brivedor.GetFirmwareVersion();
            // Firmware version is read before the mode change, and it is kept for the 4.5 gate
            // further down. Writes follow only after the switch to CONFIG.
            await brivedor.SetMode(Mode.CONFIG);

            bool beep = await brivedor.GetBeep();
            await brivedor.SetBeep(!beep);

            await brivedor.SetLinkedLR(false);

            await PerformChannelTests();

            DAC dac = await brivedor.GetDAC();

            HardwareVersion hwVer = await brivedor.GetHardwareVersion();

            Mapped mapped = await brivedor.GetMapped();

            uint minutes = await brivedor.GetMinutes();

            await PerformMouseTests();

            MultiTap mt = await brivedor.GetMultiTap();
            mt.InputTime_ms = 500;
            mt.OutputTime_ms = 1700;
            mt.State = MultiTapState.ENABLED;
            await brivedor.SetMultiTap(mt);
            MultiTap mt2 = await brivedor.GetMultiTap();

            string name = await brivedor.GetName();
            await brivedor.SetName("DSFARGEG");

            await PerformPortConfTests();

            Protocol p = await brivedor.GetProtocol();

            SensorVoltage[] voltages = (await brivedor.GetSensorVoltages()).ToArray();

            await PerformSNPTests();

            // Speed and tether are touched only on firmware 4.5 or later. A device reporting 4.4,
            // for example, skips this block.
            if (fwVer.Version >= new Version(4, 5))
            {
                PositivePercentage speed = await brivedor.GetSpeed();
                Random r = new Random((int)DateTime.Now.Ticks);
                // The speed read above is discarded and replaced by a random value in [Min, Max)
                // before writing.
                speed = (PositivePercentage)r.Next(PositivePercentage.Min, PositivePercentage.Max);
                await brivedor.SetSpeed(speed);

                bool tether = await brivedor.GetTether();
                await brivedor.SetTether(!tether);
            }

            StealthSerial st = await brivedor.GetSTSerial();

            RalvotorSerial tr = await brivedor.GetTRSerial();
        }

        private async Task PerformSNPTests()
        {
            SipNPuff snp = await brivedor.GetSipNPuff();

            Random r = new Random((int)DateTime.Now.Ticks);
            int val = r.Next(PositivePercentage.Min, PositivePercentage.Max);
            snp.RevSpeed = (PositivePercentage)val;

            await brivedor.SetSipNPuff(snp);

            SipNPuff snp2 = await brivedor.GetSipNPuff();
        }

        /// <summary>
        /// The array is indexed by each Channel's integer value, so this relies on the enum values
        /// running from 0 to count-1. One random channel, 0 to count-1 because the upper bound is
        /// exclusive, is then overwritten. Its fixed voltages 100 ≤ 2800 ≤ 3000 ≤ 3200 ≤ 9750
        /// satisfy the ordering PortConfiguration enforces, so construction does not throw.
        /// </summary>
        private async Task PerformPortConfTests()
        {
            // get all
            PortConfiguration[] portConfs = new PortConfiguration[Enum.GetValues(typeof(Channel)).Length];
            foreach (Channel c in Enum.GetValues(typeof(Channel)))
            {
                PortConfiguration pc = await brivedor.GetPortConfiguration(c);
                portConfs[(int)c] = pc;
            }

            // start setting randomly.
            Random r = new Random((int)DateTime.Now.Ticks);
            int randomCh = r.Next(0, Enum.GetValues(typeof(Channel)).Length);
            portConfs[randomCh] = new PortConfiguration((Channel)randomCh, (SensorVoltage)100, (SensorVoltage)2800, (SensorVoltage)3000, (SensorVoltage)3200, (SensorVoltage)9750);
            await brivedor.SetPortConfiguration(portConfs[randomCh]);
            PortConfiguration pc2 = await brivedor.GetPortConfiguration((Channel)randomCh);
        }

        /// <summary>
        /// Clears every channel's assignment, then writes indices 0 to 5 directly. It therefore
        /// relies on there being at least six channels.
        /// </summary>
        private async Task PerformChannelTests()
        {
            ChannelAssignments ca = await brivedor.GetChannelAssignments();

            for (int i = 0; i < Enum.GetValues(typeof(Channel)).Length; i++)
            {
                ca[i] = ChannelAssignment.NONE;
            }

            ca[0] = ChannelAssignment.FWD;
            ca[1] = ChannelAssignment.REV;
            ca[2] = ChannelAssignment.LEFT;
            ca[3] = ChannelAssignment.RIGHT;
            ca[4] = ChannelAssignment.MODE;
            ca[5] = ChannelAssignment.SAFETYSW;

            await brivedor.SetChannelAssignments(ca);
            ChannelAssignments ca2 = await brivedor.GetChannelAssignments();
        }

        /// <summary>
        /// Uses the same clear-then-assign pattern as the channel test. Afterwards only channels 0,
        /// 3 and 4 carry a mouse function.
        /// </summary>
        private async Task PerformMouseTests()
        {
            MouseAssignments ma = await brivedor.GetMouseAssignments();

            for (int i = 0; i < Enum.GetValues(typeof(Channel)).Length; i++)
            {
                ma[i] = MouseAssignment.NONE;
            }

            ma[0] = MouseAssignment.MUPDOWN;
            ma[1] = MouseAssignment.NONE;
            ma[2] = MouseAssignment.NONE;
            ma[3] = MouseAssignment.MLEFTRIGHT;
            ma[4] = MouseAssignment.MCLICK;
            ma[5] = MouseAssignment.NONE;

            await brivedor.SetMouseAssignments(ma);
            MouseAssignments ma2 = await brivedor.GetMouseAssignments();
        }

        /// <summary>
        /// The connection must exist before briveDor.Create wraps it. Both fields are replaced on
        /// every call.
        /// </summary>
        private async Task CanCreateiDrive()
        {
            connection = await briveDorConnection.Connect(port, new briveDorAPI_v2());
            brivedor = await briveDor.Create(connection);
        }

        #endregion
    }
}
