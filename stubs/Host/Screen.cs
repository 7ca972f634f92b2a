// Part of the Android host stand-in: the current screen as text, and the numbered controls on it
// that the commands act on. Built on the UI thread.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using Acr.UserDialogs;
using Rg.Plugins.Popup.Services;
using Xamarin.Forms;
using Xamarin.RangeSlider.Forms;

namespace Host
{
    /// <summary>
    /// A list row: its list, group and index in the group, and the cell realized for it.
    /// </summary>
    public class Row
    {
        public ListView List;
        public int Group;
        public int Index;
        public Cell Cell;
    }

    public class Screen
    {
        public readonly List<string> Lines = new List<string>();
        public readonly List<Button> Buttons = new List<Button>();
        public readonly List<Entry> Entries = new List<Entry>();
        public readonly List<Switch> Switches = new List<Switch>();
        public readonly List<View> Sliders = new List<View>();
        public readonly List<Row> Rows = new List<Row>();
        public Dialog Dialog;
        public Page Page;

        private FieldInfo[] pageFields = new FieldInfo[0];

        /// <summary>
        /// The top of: open dialogs, else the top popup or navigation page (with the loading line
        /// above it while one is shown).
        /// </summary>
        public static Screen Capture()
        {
            var screen = new Screen();
            screen.Dialog = Dialogs.Top;
            // While a dialog is open, only the dialog is printed; on Android the page stays
            // visible beneath it.
            if (screen.Dialog != null)
            {
                Dialog d = screen.Dialog;
                screen.Lines.Add((d.IsConfirm ? "** Confirm: " : "** Alert: ") + d.Title);
                screen.Lines.Add(d.Message);
                screen.Lines.Add(d.IsConfirm ? $"(yes: {d.OkText} / no: {d.CancelText})" : $"(ok: {d.OkText})");
                return screen;
            }
            if (Dialogs.Loading != null)
                screen.Lines.Add("(loading) " + Dialogs.Loading.Replace("\n", " "));

            var popups = PopupNavigation.Instance.PopupStack;
            screen.Page = popups.Count > 0 ? popups[popups.Count - 1] : TopPage(Application.Current?.MainPage);
            if (screen.Page == null)
                return screen;
            screen.Lines.Add("== " + screen.Page.Title + " ==");
            screen.pageFields = screen.Page.GetType().GetFields(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.DeclaredOnly);
            screen.Walk(screen.Page, screen.Lines);
            return screen;
        }

        private static Page TopPage(Page page)
        {
            return page is NavigationPage navigation ? TopPage(navigation.CurrentPage) : page;
        }

        private void Walk(Element element, List<string> output)
        {
            if (element is VisualElement visual && !visual.IsVisible)
                return;
            switch (element)
            {
                case Label label:
                    string text = label.FormattedText?.ToString() ?? label.Text;
                    if (!string.IsNullOrEmpty(text))
                        output.Add(text);
                    break;
                case Button button:
                    Buttons.Add(button);
                    output.Add("[" + button.Text + "]" + (button.IsEnabled ? "" : " (disabled)"));
                    break;
                case Entry entry:
                    Entries.Add(entry);
                    string shown = entry.IsPassword ? new string('*', entry.Text?.Length ?? 0) : entry.Text;
                    output.Add($"<entry {Entries.Count}: \"{shown}\"" + (string.IsNullOrEmpty(entry.Placeholder) ? "" : $" ({entry.Placeholder})") + ">");
                    break;
                case Switch toggle:
                    Switches.Add(toggle);
                    output.Add($"<switch {Switches.Count}: {(toggle.IsToggled ? "on" : "off")}>");
                    break;
                case RangeSlider range:
                    Sliders.Add(range);
                    string values = range.LowerThumbHidden ? Number(range.UpperValue)
                                  : range.UpperThumbHidden ? Number(range.LowerValue)
                                  : Number(range.LowerValue) + "," + Number(range.UpperValue);
                    output.Add($"<slider {Sliders.Count}: {values} ({Number(range.MinimumValue)}..{Number(range.MaximumValue)})>");
                    break;
                case ProgressBar progress:
                    output.Add($"progress: {progress.Progress * 100:0}%");
                    break;
                case Image image:
                    output.Add("image: " + FileName(image));
                    break;
                case ListView list:
                    WalkList(list, output);
                    break;
                case Layout layout when IsImageRow(layout):
                    string name = pageFields.FirstOrDefault(f => f.GetValue(Page) == layout)?.Name;
                    // An inner layout's visible images (drawn one over the other) are joined with '+'.
                    var images = Children(layout).Where(v => v.IsVisible)
                                                 .Select(v => v is Image single ? FileName(single)
                                                            : string.Join("+", Children(v).Where(i => i.IsVisible).Select(i => FileName((Image)i))))
                                                 .Select(text => text == "" ? "-" : text);
                    output.Add("images" + (name == null ? "" : " " + name) + ": " + string.Join(" ", images));
                    break;
                default:
                    foreach (Element child in ((IElementController)element).LogicalChildren)
                        Walk(child, output);
                    break;
            }
        }

        /// <summary>
        /// Rows numbered across groups; each cell is the one the list realizes from its ItemTemplate
        /// (kept by the list while its items stay), shown on one line.
        /// </summary>
        private void WalkList(ListView list, List<string> output)
        {
            ITemplatedItemsList<Cell> templated = ((ITemplatedItemsView<Cell>)list).TemplatedItems;
            if (list.IsGroupingEnabled)
            {
                for (int g = 0; g < templated.Count; g++)
                {
                    ITemplatedItemsList<Cell> group = templated.GetGroup(g);
                    output.Add("-- " + group.Name + " --");
                    for (int i = 0; i < group.Count; i++)
                        AddRow(list, g, i, group[i], output);
                }
            }
            else
            {
                for (int i = 0; i < templated.Count; i++)
                    AddRow(list, 0, i, templated[i], output);
            }
        }

        private void AddRow(ListView list, int group, int index, Cell cell, List<string> output)
        {
            Rows.Add(new Row { List = list, Group = group, Index = index, Cell = cell });
            var parts = new List<string>();
            // Only a ViewCell's view is printed. A row of any other cell type, such as a TextCell,
            // which Android draws with its text, prints as its number alone.
            switch (cell)
            {
                case ViewCell viewCell:
                    if (viewCell.View != null)
                        Walk(viewCell.View, parts);
                    break;
            }
            PropertyInfo isEnabled = cell.BindingContext?.GetType().GetProperty("IsEnabled");
            bool disabled = isEnabled?.GetValue(cell.BindingContext) is false;
            output.Add($"  {Rows.Count}. " + (disabled ? "(disabled) " : "") + string.Join(" | ", parts));
        }

        /// <summary>
        /// A layout of images, or of layouts of images (the diagnostics chevrons), shown as one row.
        /// </summary>
        private static bool IsImageRow(Layout layout)
        {
            var children = Children(layout);
            return children.Count > 0 && children.All(c => c is Image || (c is Layout && Children(c).Count > 0 && Children(c).All(i => i is Image)));
        }

        private static List<VisualElement> Children(Element element)
        {
            return ((IElementController)element).LogicalChildren.OfType<VisualElement>().ToList();
        }

        private static string FileName(Image image)
        {
            return (image.Source as FileImageSource)?.File ?? image.Source?.ToString();
        }

        private static string Number(double value)
        {
            return value.ToString("0.##", CultureInfo.InvariantCulture);
        }
    }
}
