/*
 * Byte-sized bit flags for click kinds, combinable with bitwise OR; None clears all bits.
 */
using System;

namespace briveDor.Connectivity
{
    [Flags]
    public enum ClickType : byte
    {
        None = 0x00,
        NoClick = 0x01,
        Single = 0x02,
        Right = 0x08,
        Double = 0x10
    }
}
