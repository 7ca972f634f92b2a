/*
 * Tells reading a parameter from writing one; GET is zero, the default.
 */
namespace briveDor
{
    public enum GetSetCommand
    {
        GET, SET
    }
}
