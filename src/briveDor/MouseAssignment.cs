/*
 * Mouse functions that can be assigned; NONE is zero and default.
 */
namespace briveDor
{
    public enum MouseAssignment
    {
        NONE,
        MUPDOWN,
        MLEFTRIGHT,
        MCLICK
    }
}
