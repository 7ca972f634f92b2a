/*
 * Two reply outcomes, ACK valued zero and NACK valued one.
 */
namespace briveDor
{
    public enum SimpleResponseType
    {
        ACK,
        NACK
    }
}
