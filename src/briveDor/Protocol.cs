/*
 * Protocol kinds, numbered zero to three in declaration order.
 */
namespace briveDor
{
    public enum Protocol
    {
        CHAIR,
        PROP,
        SWITCH,
        PW
    }
}
