using Newtonsoft.Json;

namespace briveDor.Parameters
{
	/// <summary>
	/// Holds the value of an analog voltage from a sensor.
	///
	/// Range is 0-12000
	///
	/// Microcontollers output range is 0-4000
	/// </summary>
	public class SensorVoltage : LimitedRangeInt
	{
		/// <summary>
		/// Min Value
		/// </summary>
		public static int Min
		{
			get { return 0;}
		}

		/// <summary>
		/// Max Valid Value
		/// </summary>
		public static int Max
		{
			get { return 12000; }
		}

		/// <summary>
		/// Max value from SNP commands
		/// </summary>
		public static int SNP_Max
		{
			get { return 4000; }
		}
		
		/// <summary>
		/// State of the sensor.
		/// </summary>
		public SensorVoltageState State { get; }

		/// <summary>
		/// Only this constructor sets State. Values built from an int keep the default State.
		/// </summary>
		[JsonConstructor]
		public SensorVoltage(SensorVoltageState state) : base(Min, Max)
		{
			State = state;
		}
		
		public SensorVoltage(int val) : base(Min, Max, val)
		{
		}

		public override string ToString()
		{
			// A sensor that is not VALID prints its state name instead of the number.
			return State == SensorVoltageState.VALID
				? value.ToString()
				: State.ToString();
		}

		public override bool Equals(object obj)
		{
			// Two readings are equal only when both the number and State match.
			return obj is SensorVoltage other && value == other.value && State == other.State;
		}

		/// <summary>
		/// This goes through the checking constructor, so an int outside 0-12000 throws
		/// ArgumentOutOfRangeException.
		/// </summary>
		public static implicit operator SensorVoltage(int val)
		{
			return new SensorVoltage(val);
		}
		
		public static bool operator ==(SensorVoltage a, SensorVoltage b)
		{
			if (ReferenceEquals(a, null))
				return ReferenceEquals(b, null);

			return a.Equals(b);
		}

		public static bool operator !=(SensorVoltage a, SensorVoltage b)
		{
			return !(a == b);
		}
	}
}
