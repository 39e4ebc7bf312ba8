/*
 * Lets the user view and edit app settings, writing each change straight into the shared Settings
 * store as the controls change. Load values are always stored in kN and coefficients in MPa. When
 * Settings.Units is on, the page shows kip and ksi instead, dividing stored values for display and
 * multiplying typed values back. The constructor fills the controls from Settings first and
 * attaches the handlers afterwards, so setting the starting values does not fire them. PlusMinus
 * handles a button beside each coefficient entry and flips that coefficient's sign both in the
 * entry and in Settings.
 */
using System;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using AlviVik.Helpers;
using Rg.Plugins.Popup.Extensions;

namespace AlviVik
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SettingsPage : ContentPage
    {

        public SettingsPage()
        {
            InitializeComponent();
            // Runs before any handler below is attached, so setting the switches from stored
            // values neither shows the unit alert nor navigates away.
            GetSettings();
            // Also runs before the entry handlers exist, so the converted text it fills in is not
            // parsed and stored back.
            ChangeUnits();
            // PropertyChanged fires for every property of the entry, not only Text, so the email
            // is written again on focus and other changes as well.
            EmailEntry.PropertyChanged += (s, e) =>
            {
                Settings.Email = EmailEntry.Text;
            };
            // The alert is awaited first; only then is the new unit system saved and the
            // navigation stack popped back to its root page.
            UnitsSwitch.OnChanged += async (s, e) =>
            {
                await DisplayAlert("Unit System Changed", "You will be returned to the main screen for changes to take effect.", "Ok");
                Settings.Units = UnitsSwitch.On;
                await Navigation.PopToRootAsync();
            };
            AutoSwitch.OnChanged += (s, e) =>
            {
                Settings.AutoMode = AutoSwitch.On;
            };
            VarSpecSwitch.OnChanged += (s, e) =>
            {
                Settings.VarSpec = VarSpecSwitch.On;
            };
            // Opens CrossheadPage as a popup over this page through the Rg.Plugins.Popup
            // navigation extension.
            crossheadButton.Clicked += async (sender, e) =>
            {
                await Navigation.PushPopupAsync(new CrossheadPage());
            };
            ReadLoadEntry.PropertyChanged += (s, e) =>
            {
                // Text that does not parse, such as an empty entry or a lone minus sign, leaves
                // the stored load unchanged.
                if (double.TryParse(ReadLoadEntry.Text, out double newValue))
                {
                    // Loads are stored in kN. In kip mode the typed value is multiplied by kN per
                    // kip, so a typed 10 is stored as 44.4822162.
                    if (!Settings.Units)
                        Settings.ReadLoad = newValue;
                    else
                        Settings.ReadLoad = newValue * 4.44822162;
                }
            };
            StartLoadEntry.PropertyChanged += (s, e) =>
            {
                if (double.TryParse(StartLoadEntry.Text, out double newValue))
                {
                    if (!Settings.Units)
                        Settings.StartLoad = newValue;
                    else
                        Settings.StartLoad = newValue * 4.44822162;
                }
            };
            entryConst.PropertyChanged += (s, e) =>
            {
                if (double.TryParse(entryConst.Text, out double newValue))
                {
                    // This only runs while the entry has focus, so text set from code (such as
                    // ChangeUnits or PlusMinus) does not convert and store the value again;
                    // PlusMinus stores its sign change itself.
                    if (entryConst.IsFocused)
                    {
                        // Coefficients are stored in MPa. In ksi mode a typed 2 is stored as
                        // 13.78951816.
                        if (!Settings.Units)
                            Settings.quConst = newValue;
                        else
                            Settings.quConst = newValue * 6.89475908;
                    }
                }
            };
            // Follows the same rule as the constant coefficient: only parseable text typed while
            // focused is converted to MPa and stored.
            entryLin.PropertyChanged += (s, e) =>
            {
                if (double.TryParse(entryLin.Text, out double newValue))
                {
                    if (entryLin.IsFocused)
                    {
                        if (!Settings.Units)
                            Settings.quLin = newValue;
                        else
                            Settings.quLin = newValue * 6.89475908;
                    }
                }
            };
            entryQuad.PropertyChanged += (s, e) =>
            {
                if (double.TryParse(entryQuad.Text, out double newValue))
                {
                    if (entryQuad.IsFocused)
                    {
                        if (!Settings.Units)
                            Settings.quQuad = newValue;
                        else
                            Settings.quQuad = newValue * 6.89475908;
                    }
                }
            };
            entryCub.PropertyChanged += (s, e) =>
            {
                if (double.TryParse(entryCub.Text, out double newValue))
                {
                    if (entryCub.IsFocused)
                    {
                        if (!Settings.Units)
                            Settings.quCubic = newValue;
                        else
                            Settings.quCubic = newValue * 6.89475908;
                    }
                }
            };
        }
        /// <summary>
        /// Sets the labels, the title of the table's third section and the entry text for the
        /// current unit system, always showing two decimals.
        /// </summary>
        private void ChangeUnits()
        {
            if (!Settings.Units)
            {
                ReadLoadEntry.Label = "Read Load, kN";
                StartLoadEntry.Label = "Start Load, kN";
                settingsTable.Root[2].Title = "qu Polynomial Coefficients [MPa]";
                ReadLoadEntry.Text = Settings.ReadLoad.ToString("F2");
                StartLoadEntry.Text = Settings.StartLoad.ToString("F2");
                entryConst.Text = Settings.quConst.ToString("F2");
                entryLin.Text = Settings.quLin.ToString("F2");
                entryQuad.Text = Settings.quQuad.ToString("F2");
                entryCub.Text = Settings.quCubic.ToString("F2");
            }
            else
            {
                ReadLoadEntry.Label = "Read Load, kip";
                StartLoadEntry.Label = "Start Load, kip";
                settingsTable.Root[2].Title = "qu Polynomial Coefficients [ksi]";
                // Stored MPa values are divided back to ksi for display, so 13.78951816 shows as
                // 2.00. The F2 rounding changes only the displayed text, never the stored value.
                entryConst.Text = (Settings.quConst/6.89475908).ToString("F2");
                entryLin.Text = (Settings.quLin / 6.89475908).ToString("F2");
                entryQuad.Text = (Settings.quQuad / 6.89475908).ToString("F2");
                entryCub.Text = (Settings.quCubic / 6.89475908).ToString("F2");
                // Stored kN loads are divided back to kip, so 44.4822162 shows as 10.00.
                ReadLoadEntry.Text = (Settings.ReadLoad/4.44822162).ToString("F2");
                StartLoadEntry.Text = (Settings.StartLoad/4.44822162).ToString("F2");
            }   
        }
        /// <summary>
        /// Expects the button to sit in a Grid whose child at index 2 is the coefficient entry; any
        /// other layout makes these casts throw.
        /// </summary>
        protected void PlusMinus(object sender, EventArgs e)
        {
            var entry = (Entry)((Grid)((Button)sender).Parent).Children[2];
            // Text that does not parse as a number is left unchanged. The handlers store only typed
            // text, so the stored coefficient changes its sign here.
            if (double.TryParse(entry.Text, out double value))
            {
                // For example, 1.50 becomes -1.50. The stored value is negated directly rather
                // than parsed back from this rounded text, so it keeps its full precision.
                entry.Text = (value * -1.0).ToString("F2");
                if (entry == entryConst)
                    Settings.quConst = -Settings.quConst;
                else if (entry == entryLin)
                    Settings.quLin = -Settings.quLin;
                else if (entry == entryQuad)
                    Settings.quQuad = -Settings.quQuad;
                else if (entry == entryCub)
                    Settings.quCubic = -Settings.quCubic;
            }
        }
        /// <summary>
        /// Copies stored values into the serial label, the email entry and the three switches; the
        /// numeric entries are filled by ChangeUnits instead.
        /// </summary>
        private void GetSettings()
        {
            SerialLbl.Text = Settings.SerialNumber;
            EmailEntry.Text = Settings.Email;
            UnitsSwitch.On = Settings.Units;
            AutoSwitch.On = Settings.AutoMode;
            VarSpecSwitch.On = Settings.VarSpec;
        }
    }

}
