using System;
using System.Diagnostics;
using System.Threading.Tasks;
using briveDor;
using briveDor.Parameters;

namespace fenteVex.Configuration.Calibration
{
    /// <summary>
    /// Samples one channel's sensor voltage for a while and gives the mean as the calibrated value.
    /// </summary>
    public static class SensorVoltageCalibrator
    {
        /// <summary>
        /// Pause between two samples, in milliseconds.
        /// </summary>
        private const int SAMPLE_INTERVAL_ms = 20;

        /// <summary>
        /// Samples at least once, then until ms milliseconds have passed. Throws
        /// CalibrationFailedException "Device timed out" when the device does not answer, and
        /// another message when a sample is not VALID.
        /// </summary>
        public static async Task<SensorVoltage> Calibrate(briveDor.briveDor device, Channel channel, uint ms)
        {
            Stopwatch watch = Stopwatch.StartNew();
            long sum = 0;
            int count = 0;

            do
            {
                SensorVoltage sample;
                try
                {
                    sample = (await device.GetSensorVoltages().ConfigureAwait(false))[(int)channel];
                }
                catch (TimeoutException)
                {
                    throw new CalibrationFailedException("Device timed out");
                }

                if (sample.State != SensorVoltageState.VALID)
                    throw new CalibrationFailedException("Sensor on channel " + ((int)channel + 1) + " is " + sample.State);

                sum += (int)sample;
                count++;

                if (watch.ElapsedMilliseconds < ms)
                    await Task.Delay(SAMPLE_INTERVAL_ms).ConfigureAwait(false);
            }
            while (watch.ElapsedMilliseconds < ms);

            return new SensorVoltage((int)(sum / count));
        }
    }

    /// <summary>
    /// A calibration that could not be completed; the message tells why ("Device timed out" for a
    /// device that did not answer).
    /// </summary>
    public class CalibrationFailedException : Exception
    {
        public CalibrationFailedException(string message) : base(message)
        {
        }
    }
}
