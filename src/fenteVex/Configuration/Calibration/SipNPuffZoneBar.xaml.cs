/*
 * Keeps an integer Value within MinValue and MaxValue and redraws two zones after every change:
 * SoftZone gets the share of the range from the minimum up to Value, and HardZone the rest. Each
 * setter checks against the other bound, clamps Value through the field, then calls UpdateZones.
 */
using System;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace fenteVex.Configuration.Calibration
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class SipNPuffZoneBar : ContentView
	{
		public int MinValue
		{
			get
			{
				return this.minValue;
			}
			set
			{
				// Checked against the current maximum, so set MaxValue first when raising both
				// bounds. A Value below the new minimum moves up to it.
				if (value > this.maxValue) throw new ArgumentOutOfRangeException("MinValue", value, "Value may not be greater than MaxValue.");
				this.minValue = value;
				if (this.value < value) this.value = value;
				this.UpdateZones();
			}
		}

		public int MaxValue
		{
			get
			{
				return this.maxValue;
			}
			set
			{
				if (value < this.minValue) throw new ArgumentOutOfRangeException("MaxValue", value, "Value may not be less than MinValue.");
				this.maxValue = value;
				// A Value above the new maximum moves down to it.
				if (this.value > value) this.value = value;
				this.UpdateZones();
			}
		}

		public int Value
		{
			get
			{
				return this.value;
			}
			set
			{
				if (value < MinValue) throw new ArgumentOutOfRangeException("Value", value, "Value may not be less than MinValue.");
				if (value > MaxValue) throw new ArgumentOutOfRangeException("Value", value, "Value may not be greater than MaxValue.");
				this.value = value;
				this.UpdateZones();
			}
		}

		/// <summary>
		/// All three start at zero, so setting a positive MinValue throws until MaxValue has been
		/// raised.
		/// </summary>
		private int minValue = 0;
		private int maxValue = 0;
		private int value = 0;

		public SipNPuffZoneBar()
		{
			InitializeComponent();
		}

		private void UpdateZones()
		{
			// The 1.0 forces floating-point division; for example, Min 0, Max 200 and Value 50
			// give 0.25 soft and 0.75 hard.
			double softFraction = (this.Value - this.MinValue) * 1.0 / (this.MaxValue - this.MinValue);
			double hardFraction = 1.0 - softFraction;

			AbsoluteLayout.SetLayoutBounds(this.SoftZone, new Rectangle(0, 0, softFraction, 1));
			// The two widths always add up to 1.
			AbsoluteLayout.SetLayoutBounds(this.HardZone, new Rectangle(1, 0, hardFraction, 1));
		}
	}
}
