/*
 * DISABLED, ENABLED and CALIBRATE, valued zero to two in order.
 */
namespace briveDor
{
    public enum MultiTapState
    {
       DISABLED, ENABLED, CALIBRATE
    }
}
