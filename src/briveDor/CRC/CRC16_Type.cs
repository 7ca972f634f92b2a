/*
 * Lists CRC-16 variants; the single member carries an explicit value rather than its ordinal.
 */
namespace briveDor.CRC
{
    public enum CRC16_Type
    {
        CCITT = 0x1021
    }

}
