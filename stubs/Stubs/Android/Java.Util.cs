// Stand-in for Mono.Android's Java.Util.UUID: just the members this repo calls.
using System;

namespace Java.Util
{
    /// <summary>
    /// A 128-bit identifier; two UUIDs are equal when their values are.
    /// </summary>
    public class UUID
    {
        private readonly Guid value;

        private UUID(Guid value)
        {
            this.value = value;
        }

        public static UUID FromString(string name)
        {
            return new UUID(Guid.Parse(name));
        }

        public override bool Equals(object obj)
        {
            return obj is UUID other && value == other.value;
        }

        public override int GetHashCode()
        {
            return value.GetHashCode();
        }
    }
}
