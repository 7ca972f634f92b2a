/*
 * Holds one channel's sensor calibration as five voltages that must stay in non-decreasing order:
 * min ≤ deadBandLow ≤ center ≤ deadBandHigh ≤ max. The constructor and every setter run Validate
 * with the proposed value in place of the stored one before assigning it. An out-of-order value
 * therefore throws ArgumentOutOfRangeException and leaves the object unchanged. ToString emits the
 * channel as a 1-based number followed by the five voltages, comma separated.
 */
using System;
using System.Linq;

using Newtonsoft.Json;

namespace briveDor.Parameters
{
    public class PortConfiguration
    {
        [JsonProperty]
        public Channel Channel;

        /// <summary>
        /// Setters change one value at a time, so shifting a whole range needs the right order. For
        /// example, with 100/2800/3000/3200/9750, setting Min to 2900 throws because 2900 &gt;
        /// 2800. Moving upward means setting Max first and Min last.
        /// </summary>
        private SensorVoltage min, deadBandLow, center, deadBandHigh, max;

        [JsonProperty]
        public SensorVoltage Min
        {
            get { return min; }
            set
            {
                Validate(value, deadBandLow, center, deadBandHigh, max);
                min = value;
            }
        }

        [JsonProperty]
        public SensorVoltage DeadBandLow
        {
            get { return deadBandLow; }
            set
            {
                Validate(min, value, center, deadBandHigh, max);
                deadBandLow = value;
            }
        }

        [JsonProperty]
        public SensorVoltage Center
        {
            get { return center; }
            set
            {
                Validate(min, deadBandLow, value, deadBandHigh, max);
                center = value;
            }
        }

        [JsonProperty]
        public SensorVoltage DeadBandHigh
        {
            get { return deadBandHigh; }
            set
            {
                Validate(min, deadBandLow, center, value, max);
                deadBandHigh = value;
            }
        }

        [JsonProperty]
        public SensorVoltage Max
        {
            get { return max; }
            set
            {
                Validate(min, deadBandLow, center, deadBandHigh, value);
                max = value;
            }
        }

        /// <summary>
        /// Deserialization goes through this constructor, so all five values are checked together
        /// rather than one property at a time, where an intermediate state could fail the ordering.
        /// </summary>
        [JsonConstructor]
        public PortConfiguration(Channel ch, SensorVoltage min, SensorVoltage deadBandLow, SensorVoltage center, SensorVoltage deadBandHigh, SensorVoltage max)
        {
            Channel = ch;

            Validate(min, deadBandLow, center, deadBandHigh, max);

            this.min = min;
            this.deadBandLow = deadBandLow;
            this.center = center;
            this.deadBandHigh = deadBandHigh;
            this.max = max;
        }

        public override string ToString()
        {
            // Channel is 0-based, but the text form is 1-based, so channel 0 is written as
            // "1,...". This matches the +1 used by briveDorAPI_v2 when it builds PORTCONF
            // requests.
            return String.Concat((int)Channel + 1, ",", Min, ",", DeadBandLow, ",", Center, ",", DeadBandHigh, ",", Max);
        }

        /// <summary>
        /// Only adjacent pairs are compared, and the full ordering follows from them. Pairs are
        /// tested from the low end, so only the first violated pair is reported. Equal neighbours
        /// pass because each test uses "&gt;".
        /// </summary>
        private void Validate(SensorVoltage min, SensorVoltage deadBandLow, SensorVoltage center, SensorVoltage deadBandHigh, SensorVoltage max)
        {
            if (min > deadBandLow)
                throw new ArgumentOutOfRangeException("min", min, "Parameter must be less than deadBandLow (" + deadBandLow + ").");
            if (deadBandLow > center)
                throw new ArgumentOutOfRangeException("deadBandLow", deadBandLow, "Parameter must be less than or equal to center (" + center + ").");
            if (center > deadBandHigh)
                throw new ArgumentOutOfRangeException("center", center, "Parameter must be less than  or equal to deadBandHigh (" + deadBandHigh + ").");
            if (deadBandHigh > max)
                throw new ArgumentOutOfRangeException("deadBandHigh", deadBandHigh, "Parameter must be less than max (" + max + ").");
        }
    }
}
