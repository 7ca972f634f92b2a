/*
 * Two-valued state; DISABLED is zero and therefore the default.
 */
namespace briveDor
{
    public enum State
    {
        DISABLED, ENABLED
    }
}
