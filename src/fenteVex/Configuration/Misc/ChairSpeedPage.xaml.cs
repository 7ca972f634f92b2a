/*
 * Shows the forward, reverse and turn speeds from the parent page's sip-and-puff settings as three
 * single-thumb sliders, and writes all three back to the controller after any drag ends. The
 * constructor converts each stored speed to whole percent and subscribes to property changes on
 * each slider model. The handler acts only when DragCompleted turns true. It converts every slider
 * back, stores the values in page.SNP, which the parent page also holds, and sends that object
 * with SetSipNPuff.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;

using Acr.UserDialogs;
using briveDor.Parameters;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace fenteVex.Configuration.Misc
{
    /// <summary>
    /// Edits the chair speeds held in the sip-and-puff page's settings and saves them once a drag ends.
    /// </summary>
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ChairSpeedPage : ContentPage
    {
        /// <summary>
        /// Not readonly: a communication failure sets it to null.
        /// </summary>
        private briveDor.briveDor device;
        private readonly SipNPuffPage page;
        /// <summary>
        /// The three models are kept so that any drag can read all three sliders, not only the one
        /// that moved.
        /// </summary>
        private readonly StackedSliderViewCellModel fwdView;
        private readonly StackedSliderViewCellModel revView;
        private readonly StackedSliderViewCellModel turnView;

        public ObservableCollection<CellModel> Items { get; set; }

        public ChairSpeedPage(briveDor.briveDor device, SipNPuffPage page)
        {
            InitializeComponent();

            this.device = device;
            this.page = page;
            fwdView = CreateSpeedView("snp_speed_fwd", page.SNP.FwdSpeed);
            revView = CreateSpeedView("snp_speed_rev", page.SNP.RevSpeed);
            turnView = CreateSpeedView("snp_speed_turn", page.SNP.TurnSpeed);
            Items = new ObservableCollection<CellModel> { fwdView, revView, turnView };
            BindingContext = this;
        }

        /// <summary>
        /// Speeds are kept in hundredths of a percent; the slider shows whole percent, e.g. 7500 as 75.
        /// </summary>
        private StackedSliderViewCellModel CreateSpeedView(string labelKey, PositivePercentage speed)
        {
            // Only the upper thumb carries the speed, over 0 to 100; the lower thumb is hidden and
            // pinned at 0. Dividing by 100f keeps the fraction, so 7550 gives 75.5.
            var view = new StackedSliderViewCellModel
            {
                Label = (string)Application.Current.Resources[labelKey],
                MinimumValue = 0,
                MaximumValue = 100,
                LowerLimit = 0,
                UpperLimit = 100,
                LowerValue = 0,
                UpperValue = (int)speed / 100f,
                HideLowerThumb = true,
                ShowThumbText = true,
                TextFormat = "0"
            };
            view.PropertyChanged += SpeedView_PropertyChanged;
            return view;
        }

        private async void SpeedView_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // The cell also sets DragCompleted to false when a drag starts; this check skips that
            // and every other property, so the controller is written once per finished drag.
            if (e.PropertyName != "DragCompleted" || !((StackedSliderViewCellModel)sender).DragCompleted)
                return;

            // Back to hundredths of a percent: an UpperValue of 62.5 gives 6250. The int cast
            // drops any fraction left below one hundredth.
            page.SNP.FwdSpeed = (PositivePercentage)(int)(fwdView.UpperValue * 100);
            page.SNP.RevSpeed = (PositivePercentage)(int)(revView.UpperValue * 100);
            page.SNP.TurnSpeed = (PositivePercentage)(int)(turnView.UpperValue * 100);

            try
            {
                // The whole settings object is sent, so all three speeds go out even when only one
                // slider moved.
                await device.SetSipNPuff(page.SNP);
            }
            catch (Exception ex)
            {
                // Timeouts and invalid operations count as lost communication: after the alert is
                // dismissed, the device is disposed if still open and the app returns to the root
                // page. Any other exception is rethrown.
                if ((ex is TimeoutException || ex is InvalidOperationException) && device != null)
                {
                    await UserDialogs.Instance.AlertAsync((string)Application.Current.Resources["comm_failure_message"],
                                                          (string)Application.Current.Resources["comm_failure_title"]);
                    if (!device.IsDisposed)
                        device.Dispose();
                    device = null;
                    await Navigation.PopToRootAsync();
                }
                else throw;
            }
        }
    }
}
