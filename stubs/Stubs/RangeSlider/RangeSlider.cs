// Stands in for Xamarin.RangeSlider's Forms view (Xamarin.RangeSlider.Forms.RangeSlider): the bindable
// values the app's slider cell binds and the drag events. There is no renderer; whoever plays the
// renderer's part (the host, a test) sets the values and calls OnDragStarted / OnDragCompleted.
using System;
using Xamarin.Forms;

namespace Xamarin.RangeSlider.Forms
{
    public class RangeSlider : View
    {
        public static readonly BindableProperty MinimumValueProperty =
            BindableProperty.Create("MinimumValue", typeof(float), typeof(RangeSlider), 0f);

        public static readonly BindableProperty MaximumValueProperty =
            BindableProperty.Create("MaximumValue", typeof(float), typeof(RangeSlider), 1f);

        public static readonly BindableProperty LowerValueProperty =
            BindableProperty.Create("LowerValue", typeof(float), typeof(RangeSlider), 0f, BindingMode.TwoWay);

        public static readonly BindableProperty UpperValueProperty =
            BindableProperty.Create("UpperValue", typeof(float), typeof(RangeSlider), 1f, BindingMode.TwoWay);

        public static readonly BindableProperty ShowTextAboveThumbsProperty =
            BindableProperty.Create("ShowTextAboveThumbs", typeof(bool), typeof(RangeSlider), false);

        public static readonly BindableProperty TextFormatProperty =
            BindableProperty.Create("TextFormat", typeof(string), typeof(RangeSlider), "F0");

        /// <summary>
        /// A slider with a hidden lower thumb is a single-value slider: only UpperValue is used.
        /// </summary>
        public static readonly BindableProperty LowerThumbHiddenProperty =
            BindableProperty.Create("LowerThumbHidden", typeof(bool), typeof(RangeSlider), false);

        public static readonly BindableProperty UpperThumbHiddenProperty =
            BindableProperty.Create("UpperThumbHidden", typeof(bool), typeof(RangeSlider), false);

        public float MinimumValue
        {
            get { return (float)GetValue(MinimumValueProperty); }
            set { SetValue(MinimumValueProperty, value); }
        }

        public float MaximumValue
        {
            get { return (float)GetValue(MaximumValueProperty); }
            set { SetValue(MaximumValueProperty, value); }
        }

        public float LowerValue
        {
            get { return (float)GetValue(LowerValueProperty); }
            set { SetValue(LowerValueProperty, value); }
        }

        public float UpperValue
        {
            get { return (float)GetValue(UpperValueProperty); }
            set { SetValue(UpperValueProperty, value); }
        }

        public bool ShowTextAboveThumbs
        {
            get { return (bool)GetValue(ShowTextAboveThumbsProperty); }
            set { SetValue(ShowTextAboveThumbsProperty, value); }
        }

        public string TextFormat
        {
            get { return (string)GetValue(TextFormatProperty); }
            set { SetValue(TextFormatProperty, value); }
        }

        public bool LowerThumbHidden
        {
            get { return (bool)GetValue(LowerThumbHiddenProperty); }
            set { SetValue(LowerThumbHiddenProperty, value); }
        }

        public bool UpperThumbHidden
        {
            get { return (bool)GetValue(UpperThumbHiddenProperty); }
            set { SetValue(UpperThumbHiddenProperty, value); }
        }

        public event EventHandler DragStarted;

        public event EventHandler DragCompleted;

        /// <summary>
        /// Called when a thumb is first touched.
        /// </summary>
        public void OnDragStarted()
        {
            DragStarted?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Called when a thumb is let go.
        /// </summary>
        public void OnDragCompleted()
        {
            DragCompleted?.Invoke(this, EventArgs.Empty);
        }
    }
}
