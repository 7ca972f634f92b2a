using Newtonsoft.Json;

namespace briveDor.Parameters
{
    /// <summary>
    /// The drive demand after mapping: forward/reverse and left/right in -10000..10000, and whether
    /// the mode and safety inputs are active.
    /// </summary>
    public class Mapped
    {
        [JsonProperty]
        public Percentage ForwardReverse { get; }

        [JsonProperty]
        public Percentage LeftRight { get; }

        [JsonProperty]
        public bool ModeActive { get; }

        [JsonProperty]
        public bool SafetyActive { get; }

        public Mapped(Percentage forwardReverse, Percentage leftRight) : this(forwardReverse, leftRight, false, false)
        {
        }

        [JsonConstructor]
        public Mapped(Percentage forwardReverse, Percentage leftRight, bool modeActive, bool safetyActive)
        {
            ForwardReverse = forwardReverse;
            LeftRight = leftRight;
            ModeActive = modeActive;
            SafetyActive = safetyActive;
        }
    }
}
