using Xamarin.Forms;
using Xamarin.RangeSlider.Forms;

namespace fenteVex
{
    /// <summary>
    /// Row for a StackedSliderViewCellModel: its caption above a range slider bound to the model.
    /// Built in code, so no XAML has to name the slider's assembly.
    /// </summary>
    public class StackedSliderViewCell : ViewCell
    {
        public StackedSliderViewCell()
        {
            Label label = new Label();
            label.SetBinding(Label.TextProperty, "Label");

            RangeSlider slider = new RangeSlider();
            slider.SetBinding(RangeSlider.MinimumValueProperty, "MinimumValue");
            slider.SetBinding(RangeSlider.MaximumValueProperty, "MaximumValue");
            slider.SetBinding(RangeSlider.LowerValueProperty, "LowerValue", BindingMode.TwoWay);
            slider.SetBinding(RangeSlider.UpperValueProperty, "UpperValue", BindingMode.TwoWay);
            slider.SetBinding(RangeSlider.ShowTextAboveThumbsProperty, "ShowThumbText");
            slider.SetBinding(RangeSlider.TextFormatProperty, "TextFormat");
            slider.SetBinding(RangeSlider.LowerThumbHiddenProperty, "HideLowerThumb");
            slider.SetBinding(RangeSlider.UpperThumbHiddenProperty, "HideUpperThumb");
            slider.DragStarted += (sender, e) => SetDragCompleted(false);
            slider.DragCompleted += (sender, e) => SetDragCompleted(true);

            View = new StackLayout { Spacing = 0, Children = { label, slider } };
        }

        /// <summary>
        /// The pages save a slider's value when DragCompleted changes to true.
        /// </summary>
        private void SetDragCompleted(bool completed)
        {
            if (BindingContext is StackedSliderViewCellModel model)
                model.DragCompleted = completed;
        }
    }
}
