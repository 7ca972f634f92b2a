/*
 * Holds a named group of cell models for a grouped list. The constructor copies any given items
 * into the group, and a null sequence leaves it empty.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace fenteVex.Configuration
{
    public class OptionGroup : ObservableCollection<CellModel>
    {
        public string Name { get; private set; }

        public OptionGroup(string name, IEnumerable<BaseViewCellModel> items = null)
        {
            Name = name;

            if (items != null)
            {
                foreach (BaseViewCellModel item in items)
                    Items.Add(item);
            }
        }
    }

}
