using System;
using System.Threading.Tasks;

using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

using briveDor.Connectivity;
using briveDor.Parameters;

namespace briveDor
{
    /// <summary>
    /// One controller over a briveDorConnection: typed reads and writes of its parameter sets. The
    /// last value of each set read or written is kept, and ToJSON gives them on one line. Errors
    /// come from the connection (TimeoutException, NackException, InvalidOperationException).
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class briveDor : IDisposable
    {
        public static readonly Version VER4_5 = new Version(4, 5), VER4_6 = new Version(4, 6);

        private briveDorConnection connection;

        [JsonProperty] private Mode? mode;
        [JsonProperty] private bool? beep;
        [JsonProperty] private ChannelAssignments channelAssignments;
        [JsonProperty] private DAC dac;
        [JsonProperty] private FirmwareVersion firmwareVersion;
        [JsonProperty] private HardwareVersion hardwareVersion;
        [JsonProperty] private bool? linkedLR;
        [JsonProperty] private Mapped mapped;
        [JsonProperty] private uint? minutes;
        [JsonProperty] private MouseAssignments mouseAssignments;
        [JsonProperty] private MultiTap multiTap;
        [JsonProperty] private string name;
        /// <summary>
        /// Indexed by channel; a channel not read or written yet is null.
        /// </summary>
        [JsonProperty] private PortConfiguration[] portConfigurations = new PortConfiguration[Enum.GetValues(typeof(Channel)).Length];
        [JsonProperty] private Protocol? protocol;
        [JsonProperty] private SensorVoltage[] sensorVoltages;
        [JsonProperty] private SipNPuff sipNPuff;
        [JsonProperty] private PositivePercentage speed;
        [JsonProperty] private StealthSerial stSerial;
        [JsonProperty] private SystemVoltage systemVoltage;
        [JsonProperty] private bool? tether;
        [JsonProperty] private RalvotorSerial trSerial;

        public PortType PortType { get { return connection.PortType; } }
        public bool BTChairVectorSupported { get { return connection.BTChairVectorSupported; } }
        public bool IsDisposed { get; private set; }

        public EventHandler<ConnectionEventArgs> OnConnectionStatusChanged
        {
            get { return connection.OnConnectionStatusChanged; }
            set { connection.OnConnectionStatusChanged = value; }
        }

        private briveDor(briveDorConnection connection)
        {
            this.connection = connection;
        }

        public static async Task<briveDor> Create(briveDorConnection conn)
        {
            return new briveDor(conn);
        }

        public async Task<Mode> GetMode()
        {
            mode = (await connection.GetParamSet<ModeParamSet>().ConfigureAwait(false)).Mode;
            return mode.Value;
        }

        public async Task SetMode(Mode value)
        {
            await connection.SetParamSet(new ModeParamSet(value)).ConfigureAwait(false);
            mode = value;
        }

        public async Task<bool> GetBeep()
        {
            beep = (await connection.GetParamSet<BeepParamSet>().ConfigureAwait(false)).Beep;
            return beep.Value;
        }

        public async Task SetBeep(bool value)
        {
            await connection.SetParamSet(new BeepParamSet(value)).ConfigureAwait(false);
            beep = value;
        }

        public async Task<ChannelAssignments> GetChannelAssignments()
        {
            channelAssignments = (await connection.GetParamSet<ChannelAssignmentParamSet>().ConfigureAwait(false)).ChannelAssignments;
            return channelAssignments;
        }

        public async Task SetChannelAssignments(ChannelAssignments value)
        {
            await connection.SetParamSet(new ChannelAssignmentParamSet(value)).ConfigureAwait(false);
            channelAssignments = value;
        }

        public async Task<DAC> GetDAC()
        {
            dac = (await connection.GetParamSet<DACParamSet>().ConfigureAwait(false)).DAC;
            return dac;
        }

        public async Task<FirmwareVersion> GetFirmwareVersion()
        {
            firmwareVersion = (await connection.GetParamSet<FirmwareVersionParamSet>().ConfigureAwait(false)).FirmwareVersion;
            return firmwareVersion;
        }

        public async Task<HardwareVersion> GetHardwareVersion()
        {
            hardwareVersion = (await connection.GetParamSet<HardwareVersionParamSet>().ConfigureAwait(false)).HardwareVersion;
            return hardwareVersion;
        }

        public async Task<bool> GetLinkedLR()
        {
            linkedLR = (await connection.GetParamSet<LinkedLRParamSet>().ConfigureAwait(false)).LinkedLR;
            return linkedLR.Value;
        }

        public async Task SetLinkedLR(bool value)
        {
            await connection.SetParamSet(new LinkedLRParamSet(value)).ConfigureAwait(false);
            linkedLR = value;
        }

        public async Task<Mapped> GetMapped()
        {
            mapped = (await connection.GetParamSet<MappedParamSet>().ConfigureAwait(false)).Mapped;
            return mapped;
        }

        public async Task SetMapped(Mapped value)
        {
            await connection.SetParamSet(new MappedParamSet(value)).ConfigureAwait(false);
            mapped = value;
        }

        public async Task<uint> GetMinutes()
        {
            minutes = (await connection.GetParamSet<MinutesParamSet>().ConfigureAwait(false)).Minutes;
            return minutes.Value;
        }

        public async Task<MouseAssignments> GetMouseAssignments()
        {
            mouseAssignments = (await connection.GetParamSet<MouseAssignmentParamSet>().ConfigureAwait(false)).MouseAssignments;
            return mouseAssignments;
        }

        public async Task SetMouseAssignments(MouseAssignments value)
        {
            await connection.SetParamSet(new MouseAssignmentParamSet(value)).ConfigureAwait(false);
            mouseAssignments = value;
        }

        public async Task<MultiTap> GetMultiTap()
        {
            multiTap = (await connection.GetParamSet<MultiTapParamSet>().ConfigureAwait(false)).MultiTap;
            return multiTap;
        }

        public async Task SetMultiTap(MultiTap value)
        {
            await connection.SetParamSet(new MultiTapParamSet(value)).ConfigureAwait(false);
            multiTap = value;
        }

        public async Task<string> GetName()
        {
            name = (await connection.GetParamSet<NameParamSet>().ConfigureAwait(false)).DeviceName;
            return name;
        }

        public async Task SetName(string value)
        {
            await connection.SetParamSet(new NameParamSet(value)).ConfigureAwait(false);
            name = value;
        }

        public async Task<PortConfiguration> GetPortConfiguration(Channel ch)
        {
            PortConfiguration pc = (await connection.GetPortConf(ch).ConfigureAwait(false)).PortConfiguration;
            portConfigurations[(int)pc.Channel] = pc;
            return pc;
        }

        public async Task SetPortConfiguration(PortConfiguration value)
        {
            await connection.SetParamSet(new PortConfigurationParamSet(value)).ConfigureAwait(false);
            portConfigurations[(int)value.Channel] = value;
        }

        public async Task<Protocol> GetProtocol()
        {
            protocol = (await connection.GetParamSet<ProtocolParamSet>().ConfigureAwait(false)).Protocol;
            return protocol.Value;
        }

        public async Task SetProtocol(Protocol value)
        {
            await connection.SetParamSet(new ProtocolParamSet(value)).ConfigureAwait(false);
            protocol = value;
        }

        /// <summary>
        /// One reading per channel, indexed by channel.
        /// </summary>
        public async Task<SensorVoltage[]> GetSensorVoltages()
        {
            sensorVoltages = (await connection.GetParamSet<SensorVoltagesParamSet>().ConfigureAwait(false)).SensorVoltages;
            return sensorVoltages;
        }

        public async Task<SipNPuff> GetSipNPuff()
        {
            sipNPuff = (await connection.GetParamSet<SipNPuffParamSet>().ConfigureAwait(false)).SipNPuff;
            return sipNPuff;
        }

        public async Task SetSipNPuff(SipNPuff value)
        {
            await connection.SetParamSet(new SipNPuffParamSet(value)).ConfigureAwait(false);
            sipNPuff = value;
        }

        public async Task<PositivePercentage> GetSpeed()
        {
            speed = (await connection.GetParamSet<MaxSpeedParamSet>().ConfigureAwait(false)).Speed;
            return speed;
        }

        public async Task SetSpeed(PositivePercentage value)
        {
            await connection.SetParamSet(new MaxSpeedParamSet(value)).ConfigureAwait(false);
            speed = value;
        }

        public async Task<StealthSerial> GetSTSerial()
        {
            stSerial = (await connection.GetParamSet<STSerialParamSet>().ConfigureAwait(false)).Serial;
            return stSerial;
        }

        public async Task<SystemVoltage> GetSystemVoltage()
        {
            systemVoltage = (await connection.GetParamSet<SystemVoltageParamSet>().ConfigureAwait(false)).SystemVoltage;
            return systemVoltage;
        }

        public async Task<bool> GetTether()
        {
            tether = (await connection.GetParamSet<TetherParamSet>().ConfigureAwait(false)).Tether;
            return tether.Value;
        }

        public async Task SetTether(bool value)
        {
            await connection.SetParamSet(new TetherParamSet(value)).ConfigureAwait(false);
            tether = value;
        }

        public async Task<RalvotorSerial> GetTRSerial()
        {
            trSerial = (await connection.GetParamSet<TRSerialParamSet>().ConfigureAwait(false)).Serial;
            return trSerial;
        }

        /// <summary>
        /// Has the controller restore its defaults; the values kept here are left as they were.
        /// </summary>
        public async Task SetDefaults()
        {
            await connection.SetParamSet(new DefaultParamSet()).ConfigureAwait(false);
        }

        public Task<bool> UpdateFirmware(byte[] firmwareImage)
        {
            return connection.UpdateFirmware(firmwareImage);
        }

        public Task AddChairVectorEventHandler(EventHandler<ChairEventArgs> evt)
        {
            return connection.AddChairVectorEventHandler(evt);
        }

        public Task RemoveChairVectorEventHandler(EventHandler<ChairEventArgs> evt)
        {
            return connection.RemoveChairVectorEventHandler(evt);
        }

        /// <summary>
        /// The values read or written so far, as one line of JSON; enums as their names, sets not
        /// yet seen left out.
        /// </summary>
        public string ToJSON()
        {
            JsonSerializerSettings settings = new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore };
            settings.Converters.Add(new StringEnumConverter());
            return JsonConvert.SerializeObject(this, Formatting.None, settings);
        }

        public void Dispose()
        {
            if (!IsDisposed)
            {
                connection.Dispose();
                IsDisposed = true;
            }
        }
    }
}
