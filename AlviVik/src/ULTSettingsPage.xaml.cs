/*
 * Shows the stored ultrasonic settings (enable switch, wave constant, linear factor, face-to-face
 * distance and load threshold) and writes each back to Settings as its entry changes. On leaving,
 * the constant, linear factor and face-to-face value are sent to the device through the connection
 * singleton.
 */
using System;
using System.Globalization;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using AlviVik.Helpers;

namespace AlviVik
{
    public partial class ULTSettingsPage : ContentPage
    {
        protected override void OnDisappearing()
        {
            // Every departure sends, even when nothing was edited.
            SendSettings();
            base.OnDisappearing();
        }

        private ConnSingleton singleton = ConnSingleton.Instance;

        public ULTSettingsPage()
        {
            double value;
            InitializeComponent();
            // GetSettings fills the entries before the handlers are attached, so that initial fill
            // is not written back.
            GetSettings();

            ULTSwitch.OnChanged += (s, e) => {
                AlviVik.Helpers.Settings.ULTEnabled = ULTSwitch.On;
            };

            // PropertyChanged fires for any property, not only Text. The constant and linear
            // factor are stored only while their entry has focus, so text set by code is not
            // stored. The shared value is assigned by TryParse before each use.
            ULTConstEntry.PropertyChanged += (s, e) =>
            {
                if (double.TryParse(ULTConstEntry.Text, out value))
                {
                    if (ULTConstEntry.IsFocused)
                        AlviVik.Helpers.Settings.PWaveConst = value;
                }
            };

            ULTLinEntry.PropertyChanged += (s, e) =>
            {
                if (double.TryParse(ULTLinEntry.Text, out value))
                {
                    if (ULTLinEntry.IsFocused)
                        AlviVik.Helpers.Settings.PWaveLin = value;
                }
            };

            // Face-to-face has no focus check, so any text change, typed or set by code, is
            // stored.
            FaceToFaceEntry.PropertyChanged += (s, e) =>
            {
                if (double.TryParse(FaceToFaceEntry.Text, out value))
                {
                    AlviVik.Helpers.Settings.FaceToFace = value;
                }
            };

            ULTThreshEntry.PropertyChanged += (s, e) =>
            {
                // The threshold is stored in kN and imperial input is converted, so 10 kip is
                // stored as about 44.48 kN.
                if (double.TryParse(ULTThreshEntry.Text, out value))
                {
                    if (AlviVik.Helpers.Settings.Units == false)
                        AlviVik.Helpers.Settings.ULTThresh = value;
                    else
                        AlviVik.Helpers.Settings.ULTThresh = value * 4.44822162;
                }
            };
        }

        protected void PlusMinus(object sender, EventArgs e)
        {
            var button = (Button)sender;
            // Assumes the button sits in a Grid whose third child is the entry to negate. Text that
            // is not a number is left as it is. The handlers store only typed text, so the stored
            // value changes its sign here.
            var current = (Entry)((Grid)button.Parent).Children[2];
            if (double.TryParse(current.Text, out double value))
            {
                // The text is rounded to two places, but the stored constant or linear factor is
                // negated at full precision. The other entries store their new text through their
                // own handlers.
                current.Text = (value * -1.0).ToString("F2");
                if (current == ULTConstEntry)
                    AlviVik.Helpers.Settings.PWaveConst = -AlviVik.Helpers.Settings.PWaveConst;
                else if (current == ULTLinEntry)
                    AlviVik.Helpers.Settings.PWaveLin = -AlviVik.Helpers.Settings.PWaveLin;
            }
        }

        private void GetSettings()
        {
            ULTSwitch.On = AlviVik.Helpers.Settings.ULTEnabled;
            ULTConstEntry.Text = AlviVik.Helpers.Settings.PWaveConst.ToString("F2");
            ULTLinEntry.Text = AlviVik.Helpers.Settings.PWaveLin.ToString("F2");
            FaceToFaceEntry.Text = AlviVik.Helpers.Settings.FaceToFace.ToString("F2");

            if (AlviVik.Helpers.Settings.Units == false)
            {
                ULTThreshEntry.Text = AlviVik.Helpers.Settings.ULTThresh.ToString("F2");
                ULTThreshEntry.Label = "Load Threshold [kN]:     ";
            }
            else
            {
                // Converts the stored kN back to kip for display.
                ULTThreshEntry.Text = (AlviVik.Helpers.Settings.ULTThresh / 4.44822162).ToString("F2");
                ULTThreshEntry.Label = "Load Threshold [kip]:    ";
            }
        }

        /// <summary>
        /// Numbers go out with a decimal point, whatever the phone's culture.
        /// </summary>
        private async void SendSettings()
        {
            // Each command line follows "T ". Wave indexes are 0 constant, 1 linear and 2
            // face-to-face; the threshold and enable switch are not sent here.
            await singleton.SendString("T ");
            await singleton.SendString("O0" + Settings.PWaveConst.ToString(CultureInfo.InvariantCulture) + "\n");

            await singleton.SendString("T ");
            await singleton.SendString("O1" + Settings.PWaveLin.ToString(CultureInfo.InvariantCulture) + "\n");

            await singleton.SendString("T ");
            await singleton.SendString("O2" + Settings.FaceToFace.ToString(CultureInfo.InvariantCulture) + "\n");
        }
    }
}
