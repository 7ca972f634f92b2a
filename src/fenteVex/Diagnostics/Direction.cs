/*
 * Four directions, valued zero to three in declaration order.
 */
namespace fenteVex.Diagnostics
{
    public enum Direction
    {
        Forward,
        Right,
        Down,
        Left
    }
}
