/*
 * Gathers a snapshot of a connected device and formats it as one "$DATASET," text line. The
 * constructor stores caller metadata and the device's port type. ToDBCommandString switches the
 * device to CONFIG, runs GetStaticData and then GetConfigurableData, and restores the mode. It
 * then joins the fields with commas and ends the line with the device's JSON and "\n".
 */
using System;
using System.Text;
using System.Threading.Tasks;

using briveDor.Connectivity;
using briveDor.Parameters;

namespace briveDor
{
    public class briveDorDataSet
    {
        private DateTime dataCaptureTime;
        private RalvotorSerial trSerial;
        private StealthSerial stSerial;
        private string userEmail;
        private string appName;
        private string platform;
        private string hardwareID;
        private PortType portType;
        private string swVer;
        private FirmwareVersion fwVer;

        private briveDor device;

        public briveDorDataSet(DateTime captureTime, briveDor device, string swVer, string userEmail, string appName, string platform, string hardwareID)
        {
            this.device = device;
            this.dataCaptureTime = captureTime;
            this.swVer = swVer;
            this.userEmail = userEmail;
            this.appName = appName;
            this.platform = platform;
            this.hardwareID = hardwareID;
            this.portType = device.PortType;
        }

        /// <summary>
        /// Must run before GetConfigurableData, which reads fwVer for its version gates.
        /// </summary>
        private async Task GetStaticData()
        {
            trSerial = await device.GetTRSerial();
            stSerial = await device.GetSTSerial();
            fwVer = await device.GetFirmwareVersion();
        }

        /// <summary>
        /// The values are read into locals only. Firmware gates decide which requests are sent:
        /// protocol from 4.6, speed and tether from 4.5. Port configurations are read for channel
        /// numbers 0 to 5.
        /// </summary>
        private async Task GetConfigurableData()
        {
            bool beep = await device.GetBeep();
            ChannelAssignments assignments = await device.GetChannelAssignments();
            DAC dac = await device.GetDAC();
            HardwareVersion hwVer = await device.GetHardwareVersion();
            bool linked = await device.GetLinkedLR();
            uint minutes = await device.GetMinutes();
            MouseAssignments mouseAssignments = await device.GetMouseAssignments();
            MultiTap multiTap = await device.GetMultiTap();
            string name = await device.GetName();
            for (int i = 0; i < 6; i++)
            {
                PortConfiguration pc = await device.GetPortConfiguration((Channel)i);
            }
            if (fwVer.Version >= briveDor.VER4_6)
                await device.GetProtocol();
            SipNPuff snp = await device.GetSipNPuff();
            if (fwVer.Version >= briveDor.VER4_5)
            {
                PositivePercentage speed = await device.GetSpeed();
                bool tether = await device.GetTether();
            }
        }

        public async Task<string> ToDBCommandString()
        {
            try
            {
                // The device is switched to CONFIG for the reads and then put back in its earlier
                // mode, also when a read fails.
                Mode originalMode = await device.GetMode();
                await device.SetMode(Mode.CONFIG);
                try
                {
                    await GetStaticData();
                    await GetConfigurableData();
                }
                finally
                {
                    await device.SetMode(originalMode);
                }

                StringBuilder parameters = new StringBuilder("$DATASET,");
                // Whole seconds since the Unix epoch, truncated by the cast; a capture time one
                // day after the epoch gives 86400.
                parameters.Append((long)dataCaptureTime.Subtract(new DateTime(1970, 1, 1)).TotalSeconds + ",");
                parameters.Append(trSerial.ToString() + ",");
                parameters.Append(stSerial.ToString() + ",");
                parameters.Append(userEmail + ",");
                parameters.Append(appName + ",");
                parameters.Append(swVer + ",");
                parameters.Append(platform + ",");
                parameters.Append(hardwareID + ",");
                parameters.Append(portType.ToString() + ",");
                // Commas in the firmware version text become spaces so they do not add fields to
                // the comma-separated line.
                parameters.Append(fwVer.ToString().Replace(',', ' ') + ",");
                parameters.Append(device.ToJSON() + "\n");

                return parameters.ToString();
            }
            catch (Exception)
            {
                return String.Empty;
            }
        }
    }
}
