/*
 * Shows the legal page with the app version added to its first title line, and defines a named
 * cell collection for grouping list views.
 */
using System;
using System.Collections.ObjectModel;
using System.Reflection;

using Xamarin.Forms;

namespace fenteVex
{
	public partial class LegalPage : ContentPage
	{
		public LegalPage ()
		{
			InitializeComponent ();
			string[] appVersionComponents = typeof(MainPage).GetTypeInfo().Assembly.FullName.Split (',');
			Version appVersion = new Version(appVersionComponents[1].Split('=')[1]);
			TitleLine1.Text += " " + appVersion;
		}
    }

    public class ListViewGroup: ObservableCollection<Cell>
    {
        public string Name { get; set; }

		public ListViewGroup ()
		{
		}

		public ListViewGroup(string name)
        {
            Name = name;
        }
    }
}
