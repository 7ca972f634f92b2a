using System;

using Newtonsoft.Json;

namespace briveDor.Parameters
{
    /// <summary>
    /// The controller's firmware version, major.minor; ToString gives e.g. "4.6".
    /// </summary>
    public class FirmwareVersion
    {
        [JsonProperty]
        public Version Version { get; }

        [JsonConstructor]
        public FirmwareVersion(Version version)
        {
            Version = version;
        }

        public override string ToString()
        {
            return Version.ToString();
        }
    }

    /// <summary>
    /// The controller's hardware version, major.minor; ToString gives e.g. "2.1".
    /// </summary>
    public class HardwareVersion
    {
        [JsonProperty]
        public Version Version { get; }

        [JsonConstructor]
        public HardwareVersion(Version version)
        {
            Version = version;
        }

        public override string ToString()
        {
            return Version.ToString();
        }
    }
}
