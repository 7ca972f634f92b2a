/*
 * Sensor voltage states; VALID is zero, hence the default value.
 */
namespace briveDor
{
    public enum SensorVoltageState
    {
        VALID,
        OUTRANGE,
        DISCONNECTED
    }
}
