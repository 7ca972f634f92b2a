using System.Linq;

using Newtonsoft.Json;

namespace briveDor.Parameters
{
    /// <summary>
    /// The voltage of each DAC output, as many as the controller reports.
    /// </summary>
    public class DAC
    {
        [JsonProperty]
        private DACVoltage[] voltages;

        [JsonConstructor]
        public DAC(DACVoltage[] voltages)
        {
            this.voltages = voltages.ToArray();
        }

        public override string ToString()
        {
            return string.Join(",", voltages.Select(v => v.ToString()));
        }
    }
}
