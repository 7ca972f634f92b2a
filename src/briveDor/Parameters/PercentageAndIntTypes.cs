/*
 * Six bounded integer parameter types, each passing its own Min and Max to LimitedRangeInt, which
 * stores the bounds and rejects out-of-range values from the int constructor, the implicit int
 * conversions and the arithmetic operators. Each type counts as equal only to an instance of the
 * same type holding the same value. Its == and != run that check when both operands are statically
 * of that type.
 */
using Newtonsoft.Json;

namespace briveDor.Parameters
{
	public class SystemVoltage : LimitedRangeInt
	{
		/// <summary>
		/// Inside the class, Min and Max resolve to these static properties rather than the base
		/// class ones of the same name, so base(Min, Max) receives 0 and 13200.
		/// </summary>
		public static int Min
		{
			get { return 0;}
		}
		
		public static int Max
		{
			get { return 13200;}
		}
		
		/// <summary>
		/// Leaves value at 0 without a bounds check; Newtonsoft.Json then writes the JsonProperty
		/// field directly.
		/// </summary>
		[JsonConstructor]
		public SystemVoltage() : base(Min, Max)
		{
		}
		
		public SystemVoltage(int val) : base(Min, Max, val)
		{
		}
		
		public override bool Equals(object obj)
		{
			// The type must match exactly, so a Percentage and a PositivePercentage both holding
			// 50 are not equal, and neither equals the int 50.
			return obj is SystemVoltage other && value == other.value;
		}
		
		/// <summary>
		/// Chosen only when both operands are statically SystemVoltage; through LimitedRangeInt
		/// references the base operator compares value alone.
		/// </summary>
		public static bool operator ==(SystemVoltage a, SystemVoltage b)
		{
			if (ReferenceEquals(a, null))
				return ReferenceEquals(b, null);
			
			return a.Equals(b);
		}

		public static bool operator !=(SystemVoltage a, SystemVoltage b)
		{
			return !(a == b);
		}
	}

	public class DACVoltage : LimitedRangeInt
	{
		public static int Min
		{
			get { return -12000;}
		}

		public static int Max
		{
			get { return 12000; }
		}
		
		[JsonConstructor]
		public DACVoltage() : base(Min, Max)
		{
		}
		
		public DACVoltage(int val) : base(Min, Max, val)
		{
		}
		
		/// <summary>
		/// An out-of-range int throws ArgumentOutOfRangeException from the constructor; for
		/// example, DACVoltage d = 12001 throws.
		/// </summary>
		public static implicit operator DACVoltage(int val)
		{
			return new DACVoltage(val);
		}
		
		public override bool Equals(object obj)
		{
			return obj is DACVoltage other && value == other.value;
		}
		
		public static bool operator ==(DACVoltage a, DACVoltage b)
		{
			if (ReferenceEquals(a, null))
				return ReferenceEquals(b, null);
			
			return a.Equals(b);
		}

		public static bool operator !=(DACVoltage a, DACVoltage b)
		{
			return !(a == b);
		}
	}

	public class Percentage : LimitedRangeInt
	{
		public static int Min
		{
			get { return -10000;}
		}
		
		public static int Max
		{
			get { return 10000;}
		}

		[JsonConstructor]
		public Percentage() : base(Min, Max)
		{
		}

		public Percentage(int val) : base(Min, Max, val)
		{
		}
		
		public static implicit operator Percentage(int val)
		{
			return new Percentage(val);
		}
		
		public override bool Equals(object obj)
		{
			return obj is Percentage other && value == other.value;
		}
		
		public static bool operator ==(Percentage a, Percentage b)
		{
			if (ReferenceEquals(a, null))
				return ReferenceEquals(b, null);
			return a.Equals(b);
		}

		public static bool operator !=(Percentage a, Percentage b)
		{
			return !(a == b);
		}
	}

	public class PositivePercentage : LimitedRangeInt
	{
		public static int Min
		{
			get { return 0; }
		}

		public static int Max
		{
			get { return 10000; }
		}

		[JsonConstructor]
		public PositivePercentage() : base(Min, Max)
		{
		}
		
		public PositivePercentage(int val) : base(Min, Max, val)
		{
		}
				
		public static implicit operator PositivePercentage(int val)
		{
			return new PositivePercentage(val);
		}

		public override bool Equals(object obj)
		{
			return obj is PositivePercentage other && value == other.value;
		}
		
		public static bool operator ==(PositivePercentage a, PositivePercentage b)
		{
			if (ReferenceEquals(a, null))
				return ReferenceEquals(b, null);
			
			return a.Equals(b);
		}

		public static bool operator !=(PositivePercentage a, PositivePercentage b)
		{
			return !(a == b);
		}
	}
	
	public class RalvotorSerial : LimitedRangeInt
	{
		public static int Min
		{
			get { return 0; }
		}

		public static int Max
		{
			// Any non-negative int is accepted; adding 1 to int.MaxValue wraps, in an unchecked
			// context, to int.MinValue and then fails CheckBounds against 0.
			get { return int.MaxValue; }
		}

		[JsonConstructor]
		public RalvotorSerial() : base(Min, Max)
		{
		}

		public RalvotorSerial(int val) : base(Min, Max, val)
		{
		}

		public override bool Equals(object obj)
		{
			return obj is RalvotorSerial other && value == other.value;
		}
		
		public static bool operator ==(RalvotorSerial a, RalvotorSerial b)
		{
			if (ReferenceEquals(a, null))
				return ReferenceEquals(b, null);
			
			return a.Equals(b);
		}

		public static bool operator !=(RalvotorSerial a, RalvotorSerial b)
		{
			return !(a == b);
		}
	}
	
	public class StealthSerial : LimitedRangeInt
	{
		public static int Min
		{
			get { return 0; }
		}

		public static int Max
		{
			get { return 999999; }
		}

		[JsonConstructor]
		public StealthSerial() : base(Min, Max)
		{
		}

		public StealthSerial(int val) : base(Min, Max, val)
		{
		}
		
		public override bool Equals(object obj)
		{
			// GetHashCode stays the base one, which hashes value alone; this agrees with Equals
			// because equal instances share a value.
			return obj is StealthSerial other && value == other.value;
		}
		
		public static bool operator ==(StealthSerial a, StealthSerial b)
		{
			if (ReferenceEquals(a, null))
				return ReferenceEquals(b, null);
			
			return a.Equals(b);
		}

		public static bool operator !=(StealthSerial a, StealthSerial b)
		{
			return !(a == b);
		}
	}
}
