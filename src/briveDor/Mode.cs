/*
 * Operating modes, with RUN as the zero and default value.
 */
namespace briveDor
{
    public enum Mode
    {
        RUN, CONFIG, REMOTE, MOUSE
    }
}
