/*
 * Holds a low limit, a centre and a high limit, keeping the low limit at or below the centre and
 * the high limit at or above it, and raises PropertyChanged after each setter stores a value.
 */
using System.ComponentModel;

namespace fenteVex.Configuration.Channels
{
	internal class DeadBandViewModel : INotifyPropertyChanged
	{
		public event PropertyChangedEventHandler PropertyChanged;

		float deadBandLow;
		public float DeadBandLow
		{
			get => deadBandLow;
			set
			{
				if (deadBandLow != value)
				{
					// A value at or above the centre is clamped to it; with centre 5, setting 7
					// stores 5.
					if (value < center)
						deadBandLow = value;
					else
						deadBandLow = center;
					if (PropertyChanged != null)
						PropertyChanged(this, new PropertyChangedEventArgs("DeadBandLow"));
				}
			}
		}

		float center;
		public float Center
		{
			get => center;
			set
			{
				if (center != value)
				{
					center = value;
					if (PropertyChanged != null)
						PropertyChanged(this, new PropertyChangedEventArgs("Center"));
					// A limit the new centre has passed moves to the centre.
					if (deadBandLow > center)
						DeadBandLow = center;
					if (deadBandHigh < center)
						DeadBandHigh = center;
				}
			}
		}

		float deadBandHigh;
		public float DeadBandHigh
		{
			get => deadBandHigh;
			set
			{
				if (deadBandHigh != value)
				{
					// Mirrors the low clamp; with centre 5, setting 3 stores 5.
					if (value > center)
						deadBandHigh = value;
					else
						deadBandHigh = center;
					if (PropertyChanged != null)
						PropertyChanged(this, new PropertyChangedEventArgs("DeadBandHigh"));
				}
			}
		}
	}
}
