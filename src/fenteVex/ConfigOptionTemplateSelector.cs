using Xamarin.Forms;

namespace fenteVex
{
    /// <summary>
    /// Picks the cell for a row by its model type. The templates are made once, so each row type
    /// keeps one template as the platforms require.
    /// </summary>
    public class ConfigOptionTemplateSelector : DataTemplateSelector
    {
        private readonly DataTemplate entryTemplate = Create(typeof(EntryCellThatWorks));
        private readonly DataTemplate numericEntryTemplate = Create(typeof(NumericEntryCell));
        private readonly DataTemplate switchTemplate = Create(typeof(SwitchViewCell));
        private readonly DataTemplate sliderTemplate = Create(typeof(StackedSliderViewCell));
        private readonly DataTemplate baseTemplate = Create(typeof(BaseViewCell));

        public ConfigOptionTemplateSelector()
        {
            // EntryCellThatWorks binds its inner views to its own Label and Text.
            entryTemplate.SetBinding(EntryCellThatWorks.LabelProperty, new Binding("Label"));
            entryTemplate.SetBinding(EntryCellThatWorks.TextProperty, new Binding("Text"));

            baseTemplate.SetBinding(BaseViewCell.LabelProperty, new Binding("Label"));
            baseTemplate.SetBinding(BaseViewCell.DetailProperty, new Binding("Detail"));
            baseTemplate.SetBinding(BaseViewCell.TextColorProperty, new Binding("TextColor"));
            baseTemplate.SetBinding(BaseViewCell.IconProperty, new Binding("Icon"));
            baseTemplate.SetBinding(BaseViewCell.IconFontProperty, new Binding("IconFont"));
            baseTemplate.SetBinding(BaseViewCell.IconSizeProperty, new Binding("IconSize"));
            baseTemplate.SetBinding(BaseViewCell.IconColorProperty, new Binding("IconColor"));
        }

        protected override DataTemplate OnSelectTemplate(object item, BindableObject container)
        {
            if (item is NumericEntryCellModel)
                return numericEntryTemplate;
            if (item is EntryCellModel)
                return entryTemplate;
            if (item is SwitchCellModel)
                return switchTemplate;
            if (item is StackedSliderViewCellModel)
                return sliderTemplate;
            return baseTemplate;
        }

        /// <summary>
        /// Every cell follows its model's IsEnabled.
        /// </summary>
        private static DataTemplate Create(System.Type cellType)
        {
            DataTemplate template = new DataTemplate(cellType);
            template.SetBinding(Cell.IsEnabledProperty, new Binding("IsEnabled"));
            return template;
        }
    }
}
