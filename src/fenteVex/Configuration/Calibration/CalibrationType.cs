/*
 * Calibration kinds, with Joystick as zero and the default value.
 */
namespace fenteVex.Configuration.Calibration
{
    public enum CalibrationType
    {
        Joystick,
        SipNPuff,
        MultiTap
    }
}
