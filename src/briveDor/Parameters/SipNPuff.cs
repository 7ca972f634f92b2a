using Newtonsoft.Json;

namespace briveDor.Parameters
{
    /// <summary>
    /// Sip-and-puff settings: latching, proportional forward/reverse, times in milliseconds and the
    /// three drive speeds.
    /// </summary>
    public class SipNPuff
    {
        [JsonProperty]
        public bool LatchEnabled { get; set; }

        [JsonProperty]
        public bool PropForwardReverseEnabled { get; set; }

        [JsonProperty]
        public uint LatchTimeout_ms { get; set; }

        [JsonProperty]
        public uint HardDetect_ms { get; set; }

        [JsonProperty]
        public uint LongDetect_ms { get; set; }

        [JsonProperty]
        public PositivePercentage FwdSpeed { get; set; }

        [JsonProperty]
        public PositivePercentage RevSpeed { get; set; }

        [JsonProperty]
        public PositivePercentage TurnSpeed { get; set; }

        [JsonConstructor]
        public SipNPuff(bool latchEnabled, bool propForwardReverseEnabled, uint latchTimeout_ms, uint hardDetect_ms, uint longDetect_ms,
            PositivePercentage fwdSpeed, PositivePercentage revSpeed, PositivePercentage turnSpeed)
        {
            LatchEnabled = latchEnabled;
            PropForwardReverseEnabled = propForwardReverseEnabled;
            LatchTimeout_ms = latchTimeout_ms;
            HardDetect_ms = hardDetect_ms;
            LongDetect_ms = longDetect_ms;
            FwdSpeed = fwdSpeed;
            RevSpeed = revSpeed;
            TurnSpeed = turnSpeed;
        }
    }
}
