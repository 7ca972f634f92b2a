/*
 * Each class pairs one ParamSetName with a value and converts between that value and the comma
 * text on the wire. A static FromString drops the leading name through Fields and parses the rest
 * by position. ToString rebuilds the text with Join, which prints enums by member name and other
 * values through their own ToString. FromString never checks the name in the text; whatever comes
 * first is skipped. Parsing throws on a missing field (IndexOutOfRangeException), a bad number
 * (FormatException or OverflowException) or an unknown enum name (ArgumentException).
 */
using System;
using System.Linq;

namespace briveDor.Parameters
{
    public class ModeParamSet : ParamSet
    {
        public static ParamSetName Name { get; } = ParamSetName.MODE;

        public Mode Mode { get; }

        public ModeParamSet(Mode mode)
        {
            Mode = mode;
        }

        public static ModeParamSet FromString(string s)
        {
            // Only the first field is read and any further ones are ignored; Enum.Parse here is
            // case-sensitive, so the text must match a Mode member exactly.
            return new ModeParamSet(ParseEnum<Mode>(Fields(s)[0]));
        }

        public override string ToString()
        {
            // Join writes the member name, the same text ParseEnum reads, so
            // FromString(ToString()) gives back the same Mode.
            return Join(Name, Mode);
        }
    }

    public class TRSerialParamSet : ParamSet
    {
        public static ParamSetName Name { get; } = ParamSetName.TRSERIAL;

        public RalvotorSerial Serial { get; }

        public TRSerialParamSet(RalvotorSerial serial)
        {
            Serial = serial;
        }

        public static TRSerialParamSet FromString(string s)
        {
            // The serial is read as an int before RalvotorSerial wraps it; a non-numeric field
            // throws FormatException.
            return new TRSerialParamSet(new RalvotorSerial(int.Parse(Fields(s)[0])));
        }

        public override string ToString()
        {
            return Join(Name, Serial);
        }
    }

    public class STSerialParamSet : ParamSet
    {
        public static ParamSetName Name { get; } = ParamSetName.STSERIAL;

        public StealthSerial Serial { get; }

        public STSerialParamSet(StealthSerial serial)
        {
            Serial = serial;
        }

        public static STSerialParamSet FromString(string s)
        {
            // Read as an int and wrapped in StealthSerial, in the same way as the TRSERIAL set.
            return new STSerialParamSet(new StealthSerial(int.Parse(Fields(s)[0])));
        }

        public override string ToString()
        {
            return Join(Name, Serial);
        }
    }

    /// <summary>
    /// "PORTCONF,ch,min,deadBandLow,center,deadBandHigh,max" with ch one-based (1..6).
    /// </summary>
    public class PortConfigurationParamSet : ParamSet
    {
        public static ParamSetName Name { get; } = ParamSetName.PORTCONF;

        public PortConfiguration PortConfiguration { get; }

        public PortConfigurationParamSet(PortConfiguration portConfiguration)
        {
            PortConfiguration = portConfiguration;
        }

        public static PortConfigurationParamSet FromString(string s)
        {
            // Every field, even past the sixth, must parse as an int, and fewer than six throw
            // when f[5] is read.
            int[] f = Fields(s).Select(int.Parse).ToArray();
            // The wire counts channels from one, so subtracting one maps "PORTCONF,1,..." to
            // Channel value 0 and "PORTCONF,6,..." to 5.
            return new PortConfigurationParamSet(new PortConfiguration((Channel)(f[0] - 1), f[1], f[2], f[3], f[4], f[5]));
        }

        public override string ToString()
        {
            return Join(Name, PortConfiguration);
        }
    }

    /// <summary>
    /// Parses MULTITAP and DOUBLETAP replies alike; it is always written as MULTITAP.
    /// </summary>
    public class MultiTapParamSet : ParamSet
    {
        public static ParamSetName Name { get; } = ParamSetName.MULTITAP;

        public MultiTap MultiTap { get; }

        public MultiTapParamSet(MultiTap multiTap)
        {
            MultiTap = multiTap;
        }

        public static MultiTapParamSet FromString(string s)
        {
            string[] f = Fields(s);
            // The third field is the MultiTapState and goes first to the constructor, followed by
            // the first two fields as uints; a negative number there throws OverflowException.
            return new MultiTapParamSet(new MultiTap(ParseEnum<MultiTapState>(f[2]), uint.Parse(f[0]), uint.Parse(f[1])));
        }

        public override string ToString()
        {
            return Join(Name, MultiTap);
        }
    }

    public class ChannelAssignmentParamSet : ParamSet
    {
        public static ParamSetName Name { get; } = ParamSetName.ASSIGNMENT;

        public ChannelAssignments ChannelAssignments { get; }

        public ChannelAssignmentParamSet(ChannelAssignments channelAssignments)
        {
            ChannelAssignments = channelAssignments;
        }

        public static ChannelAssignmentParamSet FromString(string s)
        {
            // Each field after the name becomes one ChannelAssignment in order, so the array is as
            // long as the field list.
            return new ChannelAssignmentParamSet(new ChannelAssignments(Fields(s).Select(ParseEnum<ChannelAssignment>).ToArray()));
        }

        public override string ToString()
        {
            return Join(Name, ChannelAssignments);
        }
    }

    /// <summary>
    /// "SIPNPUFF,latch,propFR,latchTimeout_ms,hardDetect_ms,longDetect_ms,fwdSpeed,revSpeed,turnSpeed"
    /// with the two switches as State names.
    /// </summary>
    public class SipNPuffParamSet : ParamSet
    {
        public static ParamSetName Name { get; } = ParamSetName.SIPNPUFF;

        public SipNPuff SipNPuff { get; }

        public SipNPuffParamSet(SipNPuff sipNPuff)
        {
            SipNPuff = sipNPuff;
        }

        public static SipNPuffParamSet FromString(string s)
        {
            string[] f = Fields(s);
            // Fields by position: 0 and 1 are State names for the two switches, 2 to 4 the
            // millisecond values as uints, and 5 to 7 the three speeds as ints wrapped in
            // PositivePercentage.
            return new SipNPuffParamSet(new SipNPuff(ParseState(f[0]), ParseState(f[1]),
                uint.Parse(f[2]), uint.Parse(f[3]), uint.Parse(f[4]),
                new PositivePercentage(int.Parse(f[5])), new PositivePercentage(int.Parse(f[6])), new PositivePercentage(int.Parse(f[7]))));
        }

        public override string ToString()
        {
            SipNPuff p = SipNPuff;
            // Writes the same eight fields in the same order, turning the two bools back into
            // ENABLED or DISABLED so FromString can read them again.
            return Join(Name, ToState(p.LatchEnabled), ToState(p.PropForwardReverseEnabled),
                p.LatchTimeout_ms, p.HardDetect_ms, p.LongDetect_ms, p.FwdSpeed, p.RevSpeed, p.TurnSpeed);
        }
    }

    public class MouseAssignmentParamSet : ParamSet
    {
        public static ParamSetName Name { get; } = ParamSetName.MASSIGNMENT;

        public MouseAssignments MouseAssignments { get; }

        public MouseAssignmentParamSet(MouseAssignments mouseAssignments)
        {
            MouseAssignments = mouseAssignments;
        }

        public static MouseAssignmentParamSet FromString(string s)
        {
            // The MouseAssignments constructor throws ArgumentOutOfRangeException unless there is
            // exactly one field per Channel value, so a short or long reply fails here.
            return new MouseAssignmentParamSet(new MouseAssignments(Fields(s).Select(ParseEnum<MouseAssignment>).ToArray()));
        }

        public override string ToString()
        {
            return Join(Name, MouseAssignments);
        }
    }

    public class LinkedLRParamSet : ParamSet
    {
        public static ParamSetName Name { get; } = ParamSetName.LINKEDLR;

        public bool LinkedLR { get; }

        public LinkedLRParamSet(bool linkedLR)
        {
            LinkedLR = linkedLR;
        }

        public static LinkedLRParamSet FromString(string s)
        {
            // Any State name other than ENABLED yields false, not only DISABLED.
            return new LinkedLRParamSet(ParseState(Fields(s)[0]));
        }

        public override string ToString()
        {
            return Join(Name, ToState(LinkedLR));
        }
    }

    /// <summary>
    /// One voltage per DAC output, as many as the controller sends.
    /// </summary>
    public class DACParamSet : ParamSet
    {
        public static ParamSetName Name { get; } = ParamSetName.DAC;

        public DAC DAC { get; }

        public DACParamSet(DAC dac)
        {
            DAC = dac;
        }

        public static DACParamSet FromString(string s)
        {
            // The count is whatever the controller sends, zero included: "DAC" alone splits to
            // just the name, so Fields gives an empty voltage array.
            return new DACParamSet(new DAC(Fields(s).Select(f => new DACVoltage(int.Parse(f))).ToArray()));
        }

        public override string ToString()
        {
            return Join(Name, DAC);
        }
    }

    public class FirmwareVersionParamSet : ParamSet
    {
        public static ParamSetName Name { get; } = ParamSetName.FWVER;

        public FirmwareVersion FirmwareVersion { get; }

        public FirmwareVersionParamSet(FirmwareVersion firmwareVersion)
        {
            FirmwareVersion = firmwareVersion;
        }

        public static FirmwareVersionParamSet FromString(string s)
        {
            string[] f = Fields(s);
            // Only the major and minor fields are read; System.Version throws
            // ArgumentOutOfRangeException if either is negative.
            return new FirmwareVersionParamSet(new FirmwareVersion(new Version(int.Parse(f[0]), int.Parse(f[1]))));
        }

        public override string ToString()
        {
            // Writes only Major and Minor, so a Version with build or revision parts loses them on
            // the wire.
            return Join(Name, FirmwareVersion.Version.Major, FirmwareVersion.Version.Minor);
        }
    }

    public class HardwareVersionParamSet : ParamSet
    {
        public static ParamSetName Name { get; } = ParamSetName.HWVER;

        public HardwareVersion HardwareVersion { get; }

        public HardwareVersionParamSet(HardwareVersion hardwareVersion)
        {
            HardwareVersion = hardwareVersion;
        }

        public static HardwareVersionParamSet FromString(string s)
        {
            string[] f = Fields(s);
            return new HardwareVersionParamSet(new HardwareVersion(new Version(int.Parse(f[0]), int.Parse(f[1]))));
        }

        public override string ToString()
        {
            return Join(Name, HardwareVersion.Version.Major, HardwareVersion.Version.Minor);
        }
    }

    public class MinutesParamSet : ParamSet
    {
        public static ParamSetName Name { get; } = ParamSetName.MINUTES;

        public uint Minutes { get; }

        public MinutesParamSet(uint minutes)
        {
            Minutes = minutes;
        }

        public static MinutesParamSet FromString(string s)
        {
            // uint.Parse rejects a negative count with OverflowException.
            return new MinutesParamSet(uint.Parse(Fields(s)[0]));
        }

        public override string ToString()
        {
            return Join(Name, Minutes);
        }
    }

    /// <summary>
    /// The device name: ASCII text without commas.
    /// </summary>
    public class NameParamSet : ParamSet
    {
        public static ParamSetName Name { get; } = ParamSetName.NAME;

        public string DeviceName { get; }

        public NameParamSet(string deviceName)
        {
            DeviceName = deviceName;
        }

        public static NameParamSet FromString(string s)
        {
            // The name ends at the first comma: "NAME,ab,cd" gives "ab".
            return new NameParamSet(Fields(s)[0]);
        }

        public override string ToString()
        {
            return Join(Name, DeviceName);
        }
    }

    /// <summary>
    /// The supply voltage in millivolts.
    /// </summary>
    public class SystemVoltageParamSet : ParamSet
    {
        public static ParamSetName Name { get; } = ParamSetName.VOLTAGE;

        public SystemVoltage SystemVoltage { get; }

        public SystemVoltageParamSet(SystemVoltage systemVoltage)
        {
            SystemVoltage = systemVoltage;
        }

        public static SystemVoltageParamSet FromString(string s)
        {
            return new SystemVoltageParamSet(new SystemVoltage(int.Parse(Fields(s)[0])));
        }

        public override string ToString()
        {
            return Join(Name, SystemVoltage);
        }
    }

    public class BeepParamSet : ParamSet
    {
        public static ParamSetName Name { get; } = ParamSetName.BEEP;

        public bool Beep { get; }

        public BeepParamSet(bool beep)
        {
            Beep = beep;
        }

        public static BeepParamSet FromString(string s)
        {
            return new BeepParamSet(ParseState(Fields(s)[0]));
        }

        public override string ToString()
        {
            // true is written as ENABLED and false as DISABLED, the pair ParseState reads.
            return Join(Name, ToState(Beep));
        }
    }

    /// <summary>
    /// "RAW,v1,...,v6": each a voltage, or a SensorVoltageState name for a faulty sensor.
    /// </summary>
    public class SensorVoltagesParamSet : ParamSet
    {
        public static ParamSetName Name { get; } = ParamSetName.RAW;

        public SensorVoltage[] SensorVoltages { get; }

        public SensorVoltagesParamSet(SensorVoltage[] sensorVoltages)
        {
            // The array is stored as passed, not copied, so later changes to it by the caller show
            // through.
            SensorVoltages = sensorVoltages;
        }

        public static SensorVoltagesParamSet FromString(string s)
        {
            // A field that parses as an int is a voltage; any other field goes to ParseEnum. In
            // "RAW,1200,X", 1200 becomes a voltage and X must be a SensorVoltageState member, or
            // ArgumentException is thrown.
            return new SensorVoltagesParamSet(Fields(s).Select(f =>
                int.TryParse(f, out int v) ? new SensorVoltage(v) : new SensorVoltage(ParseEnum<SensorVoltageState>(f))).ToArray());
        }

        public override string ToString()
        {
            return Join(Name, SensorVoltages);
        }
    }

    /// <summary>
    /// "MAPPED,forwardReverse,leftRight,modeActive,safetyActive" with the two flags as State names.
    /// </summary>
    public class MappedParamSet : ParamSet
    {
        public static ParamSetName Name { get; } = ParamSetName.MAPPED;

        public Mapped Mapped { get; }

        public MappedParamSet(Mapped mapped)
        {
            Mapped = mapped;
        }

        public static MappedParamSet FromString(string s)
        {
            string[] f = Fields(s);
            // Both percentages are read as ints and the two flags as State names, in the order the
            // Mapped constructor takes them.
            return new MappedParamSet(new Mapped(new Percentage(int.Parse(f[0])), new Percentage(int.Parse(f[1])), ParseState(f[2]), ParseState(f[3])));
        }

        public override string ToString()
        {
            // Writes the two percentages through their own ToString and the flags back as ENABLED
            // or DISABLED.
            return Join(Name, Mapped.ForwardReverse, Mapped.LeftRight, ToState(Mapped.ModeActive), ToState(Mapped.SafetyActive));
        }
    }

    /// <summary>
    /// The output protocol, named OUTPUT on the wire.
    /// </summary>
    public class ProtocolParamSet : ParamSet
    {
        public static ParamSetName Name { get; } = ParamSetName.OUTPUT;

        public Protocol Protocol { get; }

        public ProtocolParamSet(Protocol protocol)
        {
            Protocol = protocol;
        }

        public static ProtocolParamSet FromString(string s)
        {
            // The single field must be a Protocol member name; only Name ties this class to
            // OUTPUT.
            return new ProtocolParamSet(ParseEnum<Protocol>(Fields(s)[0]));
        }

        public override string ToString()
        {
            return Join(Name, Protocol);
        }
    }

    /// <summary>
    /// The maximum speed, named SPEED on the wire.
    /// </summary>
    public class MaxSpeedParamSet : ParamSet
    {
        public static ParamSetName Name { get; } = ParamSetName.SPEED;

        public PositivePercentage Speed { get; }

        public MaxSpeedParamSet(PositivePercentage speed)
        {
            Speed = speed;
        }

        public static MaxSpeedParamSet FromString(string s)
        {
            // The speed is read as an int and wrapped in PositivePercentage; a non-numeric field
            // throws FormatException.
            return new MaxSpeedParamSet(new PositivePercentage(int.Parse(Fields(s)[0])));
        }

        public override string ToString()
        {
            return Join(Name, Speed);
        }
    }

    public class TetherParamSet : ParamSet
    {
        public static ParamSetName Name { get; } = ParamSetName.TETHER;

        public bool Tether { get; }

        public TetherParamSet(bool tether)
        {
            Tether = tether;
        }

        public static TetherParamSet FromString(string s)
        {
            // Any State name other than ENABLED reads as false, and ToString writes the bool back
            // as ENABLED or DISABLED.
            return new TetherParamSet(ParseState(Fields(s)[0]));
        }

        public override string ToString()
        {
            return Join(Name, ToState(Tether));
        }
    }
}
