using System;
using Newtonsoft.Json;

namespace briveDor.Parameters
{
	/// <summary>
	/// Base for integer values kept within an inclusive [min, max] range. Each subclass fixes its
	/// own range.
	/// </summary>
	public abstract class LimitedRangeInt
	{
		/// <summary>
		/// The attribute lets Json.NET read and write this non-public field, so it holds the
		/// serialized value.
		/// </summary>
		[JsonProperty]
		protected int value = 0;
		private readonly int min;
		private readonly int max;

		/// <summary>
		/// The minimum value.
		/// </summary>
		public static int Min { get; }
		
		/// <summary>
		/// The maximum value.
		/// </summary>
		public static int Max { get; }
		
		/// <summary>
		/// min and max are set before CheckBounds because it reads them. The value is stored only
		/// after the check passes, so a rejected value is never kept.
		/// </summary>
		protected LimitedRangeInt(int min, int max, int value)
		{
			this.min = min;
			this.max = max;
			CheckBounds(value);
			this.value = value;
		}

		protected void CheckBounds(int value)
		{
			// Both ends are inclusive. With [0,12000], 12000 passes and 12001 throws.
			if (min > value || value > max)
				throw new ArgumentOutOfRangeException(nameof(value), "The value " + value + " must be within [" + min + "," + max + "]");
		}

		/// <summary>
		/// The JSON constructors use this overload. No check runs here, and value stays 0 until
		/// Json.NET fills the field.
		/// </summary>
		protected LimitedRangeInt(int min, int max)
		{
			this.min = min;
			this.max = max;
		}

		public override string ToString()
		{
			return value.ToString();
		}
		
		public override bool Equals(object obj)
		{
			return value.Equals(obj);
		}

		public override int GetHashCode()
		{
			return value.GetHashCode();
		}

		public static bool operator <(LimitedRangeInt a, LimitedRangeInt b) => a.value < b.value;
		public static bool operator <=(LimitedRangeInt a, LimitedRangeInt b) => a.value <= b.value;
		public static bool operator >(LimitedRangeInt a, LimitedRangeInt b) => a.value > b.value;
		public static bool operator >=(LimitedRangeInt a, LimitedRangeInt b) => a.value >= b.value;
		public static bool operator ==(LimitedRangeInt a, LimitedRangeInt b) => a is null || b is null ? ReferenceEquals(a, b) : a.value == b.value;
		public static bool operator !=(LimitedRangeInt a, LimitedRangeInt b) => !(a == b);


		/// <summary>
		/// Adds a to b, in a new value of a's type
		/// </summary>
		public static LimitedRangeInt operator +(LimitedRangeInt a, LimitedRangeInt b)
		{
			var result = a.value + b.value;
			a.CheckBounds(result);
			var copy = (LimitedRangeInt)a.MemberwiseClone();
			copy.value = result;
			return copy;
		}

		/// <summary>
		/// Adds b ints to the value of a, in a new value of a's type
		/// </summary>
		public static LimitedRangeInt operator +(LimitedRangeInt a, int b)
		{
			var result = a.value + b;
			a.CheckBounds(result);
			var copy = (LimitedRangeInt)a.MemberwiseClone();
			copy.value = result;
			return copy;
		}
		

		/// <summary>
		/// Subtracts a to b, in a new value of a's type
		/// </summary>
		public static LimitedRangeInt operator -(LimitedRangeInt a, LimitedRangeInt b)
		{
			var result = a.value - b.value;
			a.CheckBounds(result);
			var copy = (LimitedRangeInt)a.MemberwiseClone();
			copy.value = result;
			return copy;
		}

		public static implicit operator int(LimitedRangeInt val)
		{
			return val.value;
		}

		public static implicit operator decimal(LimitedRangeInt val)
		{
			return val.value;
		}
	}
}
