/*
 * Runs a two-point calibration for one of three sensors: load, displacement or wave. The starting
 * sensor comes from the page that opened this one, and swiping the gauge changes it.
 * MessageHandler turns each device reading into a voltage for the selected sensor and shows it on
 * the gauge and in currentVol. The user types a known measurement at two readings, and nextCal
 * records the first pair and then the second. SaveFactors then fits a line through them, converts
 * it to metric, asks for confirmation, stores it in Settings and sends it to the device over the
 * connection singleton.
 */
using System;
using System.Globalization;
using System.Linq;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using Syncfusion.SfGauge.XForms;

using AlviVik.Helpers;

using Rg.Plugins.Popup.Extensions;

using Acr.UserDialogs;

namespace AlviVik
{
    public partial class TwoStepCalPage : ContentPage
    {
        /// <summary>
        /// Subscribes each time the page is shown, so the voltage follows the device again after
        /// the page returns.
        /// </summary>
        protected override void OnAppearing()
        {
            base.OnAppearing();
            singleton.GotMessage += MessageHandler;
        }

        /// <summary>
        /// Unsubscribes so the connection singleton stops calling MessageHandler on this page after
        /// it leaves.
        /// </summary>
        protected override void OnDisappearing()
        {
            singleton.GotMessage -= MessageHandler;
            base.OnDisappearing();
        }

        /// <summary>
        /// Shared connection used both for incoming readings through GotMessage and for sending
        /// factors; its lastPage decides the starting sensor.
        /// </summary>
        private ConnSingleton singleton = ConnSingleton.Instance;

        /// <summary>
        /// Kept in 0..2 by the pan handler's wrap-around; every switch on this page handles only
        /// these three values.
        /// </summary>
        private int sensorToCal; // 0-Load, 1-Disp, 2-Wave
        /// <summary>
        /// Horizontal distance of the pan in progress, reset at Started and read at Completed.
        /// </summary>
        double panValueRunning;
        /// <summary>
        /// Last raw count received for each sensor; each message updates at most one, so the others
        /// keep their last value.
        /// </summary>
        int numLoad, numDef, numUlt;

        /// <summary>
        /// V is the voltage shown when a point is entered, U the measurement the user typed for it.
        /// </summary>
        double firstPointV, firstPointU, secondPointV, secondPointU;

        public TwoStepCalPage()
        {
            InitializeComponent();
            // Must run before MessageHandler is subscribed in OnAppearing. The handler and
            // ChangeHeader take the first header, scale and pointer that ConfigureGauge adds.
            ConfigureGauge();

            // Handle panning for physical gauge
            var pgr = new PanGestureRecognizer();
            pgr.PanUpdated += (object s, PanUpdatedEventArgs e) => {
                switch (e.StatusType)
                {
                    case GestureStatus.Started:
                        panValueRunning = 0;
                        break;
                    case GestureStatus.Running:
                        panValueRunning = e.TotalX;
                        break;
                    case GestureStatus.Completed:
                        // Only a swipe beyond 100 units counts, and shorter drags leave the sensor
                        // unchanged. A left swipe (negative TotalX) steps forward 0→1→2→0 and a
                        // right swipe steps back 2→1→0→2. Each change relabels the header and
                        // placeholder.
                        if (panValueRunning < -100)
                        {
                            if (sensorToCal < 2)
                                sensorToCal += 1;
                            else
                                sensorToCal = 0;
                            ChangeHeader();
                        }
                        else if (panValueRunning > 100)
                        {
                            if (sensorToCal > 0)
                                sensorToCal -= 1;
                            else
                                sensorToCal = 2;
                            ChangeHeader();
                        }
                        break;
                }
            };

            // Reset cal points
            ResetButton.Clicked += (sender, e) =>
            {
                // Only the second step needs resetting; in the first step the button already reads
                // "Next", so a tap does nothing. The stored first point is left as is and is
                // overwritten by the next entry.
                if (nextCal.Text == "Save")
                {
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        nextCal.Text = "Next";
                        pointToCal.Text = "First Point";
                        nextCal.BackgroundColor = Color.FromHex("#0072C6");
                    });
                }
            };

            // Enter first point or save
            nextCal.Clicked += (sender, e) =>
            {
                if (string.IsNullOrEmpty(calEntry.Text))
                {
                    DisplayAlert("Error", "Measurement cannot be empty", "Ok");
                    return;
                }

                // The entry is cleared before the number is parsed, so text that fails to parse is
                // gone and must be typed again.
                var calibration = calEntry.Text.Trim();
                Device.BeginInvokeOnMainThread(() =>
                {
                    calEntry.Text = string.Empty;
                });

                // TryParse uses the phone's current culture, so the decimal separator typed must
                // match it.
                if (!double.TryParse(calibration, out double enteredValue))
                {
                    DisplayAlert("Error", "Measurement must be a number", "Ok");
                    return;
                }
        
                // The button text is the step state: "Next" takes the first point and switches to
                // "Save", and "Save" takes the second point and runs SaveFactors. The text stays
                // "Save" afterwards, so a further entry replaces the second point and saves again
                // until Reset is tapped.
                if (nextCal.Text == "Next")
                {
                    // Copy over first points
                    firstPointU = enteredValue;
                    // The voltage comes from the text MessageHandler last wrote, so it is the
                    // reading shown at the tap, rounded to three decimals.
                    firstPointV = Convert.ToDouble(currentVol.Text);

                    Device.BeginInvokeOnMainThread(() => {
                        pointToCal.Text = "Second Point";
                        nextCal.Text = "Save";
                    });
                }
                else if (nextCal.Text == "Save")
                {
                    // Copy over second points
                    secondPointU = enteredValue;
                    secondPointV = Convert.ToDouble(currentVol.Text);

                    // Save and send factors
                    SaveFactors();
                }
            };

            // Open crosshead popup
            crossheadButton.Clicked += (sender, e) =>
            {
                Navigation.PushPopupAsync(new CrossheadPage());
            };

            // Attach pan gesture to physical gauge
            circulargauge.GestureRecognizers.Add(pgr);

            //Device Orientation Change
            SizeChanged += (object sender, EventArgs e) =>
            {
                //check the current orientation
                if (IsPortrait((Page)sender))
                {
                    //portrait
                    NavigationPage.SetHasNavigationBar(this, true);
                    // Portrait shows the calibration controls and the navigation bar; landscape
                    // hides both and shows only the logo.
                    calGrid.IsVisible = true;
                    logoScreen.IsVisible = false;
                }
                else
                {
                    //landscape
                    NavigationPage.SetHasNavigationBar(this, false);
                    calGrid.IsVisible = false;
                    logoScreen.IsVisible = true;
                }
            };
        }

        //Verifies Orientation
        static bool IsPortrait(Page p)
        {
            // A square page counts as landscape.
            return (p.Width < p.Height);
        }

        /// <summary>
        /// Computes the calibration line, converts it for storage and for display, asks the user,
        /// and on "Yes" writes it to Settings and the device.
        /// </summary>
        private async void SaveFactors()
        {
            // conversion factor
            double forCon = 0;

            // intercept force
            double forInt = 0;

            // gap at bottom force
            double forGap = 0;

            double saveForCon = 0, saveForInt = 0, saveForGap = 0;

            double toMetric = 0;

            string message = "";

            // Calculate cal slope and intercept
            forCon = (secondPointU - firstPointU) / (secondPointV - firstPointV);
            // The intercept makes the line pass through the first point. Example: (1 V, 10) and (3
            // V, 50) give forCon = 40 / 2 = 20 and forInt = 10 − 20 × 1 = −10.
            forInt = firstPointU - forCon * firstPointV;

            // toMetric setting
            switch (sensorToCal)
            {
                // Load converts kip to kN and displacement converts inches to mm. Wave uses 1
                // because its time reads in microseconds in both unit systems.
                case 0: // Load
                    toMetric = 4.44822162;
                    break;
                case 1: // Disp
                    toMetric = 25.4;
                    break;
                case 2: // Wave
                    toMetric = 1;
                    break;
            }

            // Points entered in kip or inches give the line in those units; the settings and the
            // device hold it in kN or mm.
            if (Settings.Units)
            {
                // Example: an imperial load slope of 20 kip/V becomes about 88.96 kN/V.
                forCon *= toMetric;
                forInt *= toMetric;
            }

            // Moves the intercept from zero gap to the bottom crosshead position, and
            // CrossheadPosition is multiplied by 25.4, so it is held in inches. Example: intercept
            // 60 mm with crosshead 1 in gives 60 − 25.4 = 34.6 mm. Load and wave do not use this
            // value.
            forGap = forInt - Settings.CrossheadPosition * 25.4;

            // These values only feed the message text; Settings and the device receive the metric
            // forCon, forInt and forGap.
            if (Settings.Units == false) // metric
            {
                saveForCon = forCon;
                saveForInt = forInt;
                saveForGap = forGap;
            }
            else
            {
                // The division shows the metric line in the units the points were entered in.
                saveForCon = forCon / toMetric;
                saveForInt = forInt / toMetric;
                saveForGap = forGap / toMetric;
            }

            // Display Box

            switch (sensorToCal)
            {
                // Load and wave show slope and intercept; displacement shows slope and the gap
                // value.
                case 0:
                    message = "The calibration factor is: " + saveForCon.ToString("F3") + " + " + saveForInt.ToString("F3") + ", do you wish to save it?";
                    break;
                case 1:
                    message = "The calibration factor is: " + saveForCon.ToString("F3") + " + " + saveForGap.ToString("F3") + " at the bottom crosshead position, do you wish to save it?";
                    break;
                case 2:
                    message = "The calibration factor is: " + saveForCon.ToString("F3") + " + " + saveForInt.ToString("F3") + ", do you wish to save it?";
                    break;
            }

            // "No" discards the fit, so Settings and the device keep their old factors and the
            // entered points stay for another Save.
            if (await DisplayAlert("Calibration Complete", message, "Yes", "No"))
            {
                // Send calibration to device
                UserDialogs.Instance.ShowLoading("Sending Factors...");
                // Each factor is stored, then sent as "T " followed by its command line. The
                // number is written with a decimal point whatever the phone's culture, so slope 50
                // and intercept -25 send "L150\n" and "L0-25\n".
                switch (sensorToCal)
                {
                    // Load and displacement send four coefficients, indexes 0 to 3, with the
                    // quadratic and cubic terms set to 0; wave sends only indexes 0 and 1.
                    case 0: // load
                        Settings.loadConst = forInt;
                        await singleton.SendString("T ");
                        await singleton.SendString("L0" + forInt.ToString(CultureInfo.InvariantCulture) + "\n");

                        Settings.loadLin = forCon;
                        await singleton.SendString("T ");
                        await singleton.SendString("L1" + forCon.ToString(CultureInfo.InvariantCulture) + "\n");

                        //hardcode these in, should never change
                        Settings.loadQuad = 0;
                        await singleton.SendString("T ");
                        await singleton.SendString("L20\n");

                        Settings.loadCubic = 0;
                        await singleton.SendString("T ");
                        await singleton.SendString("L30\n");
                        break;

                    case 1: // disp
                        // Displacement stores the gap-at-bottom value as its constant, not the raw
                        // intercept.
                        Settings.dispConst = forGap;
                        await singleton.SendString("T ");
                        await singleton.SendString("D0" + forGap.ToString(CultureInfo.InvariantCulture) + "\n");

                        Settings.dispLin = forCon;
                        await singleton.SendString("T ");
                        await singleton.SendString("D1" + forCon.ToString(CultureInfo.InvariantCulture) + "\n");

                        Settings.dispQuad = 0;
                        await singleton.SendString("T ");
                        await singleton.SendString("D20\n");

                        Settings.dispCubic = 0;
                        await singleton.SendString("T ");
                        await singleton.SendString("D30\n");
                        break;

                    case 2: // wave
                        Settings.PWaveConst = forInt;
                        await singleton.SendString("T ");
                        await singleton.SendString("O0" + forInt.ToString(CultureInfo.InvariantCulture) + "\n");

                        Settings.PWaveLin = forCon;
                        await singleton.SendString("T ");
                        await singleton.SendString("O1" + forCon.ToString(CultureInfo.InvariantCulture) + "\n");
                        break;
                }
                // The loading dialog covers all sends and closes only after the last awaited one.
                UserDialogs.Instance.HideLoading();
            }
        }

        /// <summary>
        /// Negates the typed measurement in place and writes it back in the default number format.
        /// </summary>
        protected void PlusMinus(object sender, EventArgs e)
        {
            // Text that is not a number, such as an emptied entry, is left as it is.
            Device.BeginInvokeOnMainThread(() =>
            {
                if (double.TryParse(calEntry.Text, out double value))
                    calEntry.Text = (value * -1.0).ToString();
            });
        }

        /// <summary>
        /// Messages are one letter followed by an integer count: "l" load, "d" displacement, "r"
        /// wave. Example: "l2048" stores numLoad = 2048. A one-character message sets that letter's
        /// count to 0, while an empty string or another letter changes no count but still refreshes
        /// the display.
        /// </summary>
        void MessageHandler(string PLTmessage)
        {
            //splits input message to get value and numeric representation of said value
            string ch = "0";
            string num = "0";

            if (PLTmessage.Length > 1)
            {
                ch = PLTmessage.Substring(0, 1);
                num = PLTmessage.Substring(1);
            }
            else
                ch = PLTmessage;

            if (ch == "l")
                numLoad = int.Parse(num);
            else if (ch == "d")
                numDef = int.Parse(num);
            else if (ch == "r")
                numUlt = int.Parse(num);

            double voltage = 0;
            // The voltage always comes from the selected sensor's count, even when the message
            // updated another sensor. Counts map to 0–5 V over 2^BITS steps. Example: with BITS
            // 12, a count of 2048 gives 2048 × 5 / 4096 = 2.5 V, within the gauge's 0 to 5 scale.
            switch (sensorToCal)
            {
                case 0: // Load
                    voltage = (numLoad * 5.0) / Math.Pow(2, singleton.BITS);
                    break;
                case 1: // Disp
                    voltage = (numDef * 5.0) / Math.Pow(2, singleton.BITS);
                    break;
                case 2: // Wave
                    voltage = (numUlt * 5.0) / Math.Pow(2, singleton.BITS);
                    break;
            }
            

            Device.BeginInvokeOnMainThread(() => { // update current voltage
                currentVol.Text = voltage.ToString("F3");

                // The gauge has one scale and one pointer, both added in ConfigureGauge.
                var pointer = circulargauge.Scales.First().Pointers.First();
                pointer.Value = voltage;
            });
        }

        /// <summary>
        /// Relabels the gauge header and entry placeholder for the selected sensor in the unit
        /// system from Settings.Units.
        /// </summary>
        private void ChangeHeader()
        {
            Device.BeginInvokeOnMainThread(() => {
                if (Settings.Units == false) // metric
                {
                    switch (sensorToCal)
                    {
                        case 0: // Load
                            circulargauge.Headers.First().Text = "Load [kN]";
                            calEntry.Placeholder = "Enter Load [kN]";
                            break;
                        case 1: // Def
                            circulargauge.Headers.First().Text = "Gap [mm]";
                            calEntry.Placeholder = "Enter Gap [mm]";
                            break;
                        case 2: // Ult
                            circulargauge.Headers.First().Text = "Arrival t [us]";
                            calEntry.Placeholder = "Enter time [us]";
                            break;
                    }
                }
                else // imperial
                {
                    switch (sensorToCal)
                    {
                        case 0: // Load
                            circulargauge.Headers.First().Text = "Load [kip]";
                            calEntry.Placeholder = "Enter Load [kip]";
                            break;
                        case 1: // Def
                            circulargauge.Headers.First().Text = "Gap [in]";
                            calEntry.Placeholder = "Enter Gap [in]";
                            break;
                        case 2: // Ult
                            circulargauge.Headers.First().Text = "Arrival t [us]";
                            calEntry.Placeholder = "Enter time [us]";
                            break;
                    }
                }
            });
        }

        /// <summary>
        /// Builds the gauge in code: one header, one 0–5 scale over a 270° arc starting at 135°,
        /// and a needle pointer starting at 0.5.
        /// </summary>
        void ConfigureGauge()
        {
            //adds data to header so it can be accessed by first item in collection later
            var headers = new Header();

            // Any lastPage other than "CalLoad" or "CalDisp", including null, selects wave.
            if (singleton.lastPage == "CalLoad")
                sensorToCal = 0;
            else if (singleton.lastPage == "CalDisp")
                sensorToCal = 1;
            else
                sensorToCal = 2;

            headers.TextSize = 20;
            headers.ForegroundColor = Color.FromHex("0072C6");

            circulargauge.Headers.Add(headers);

            var scale = new Syncfusion.SfGauge.XForms.Scale
            {
                StartValue = 0,
                EndValue = 5,
                Interval = 1,
                MinorTicksPerInterval = 5,
                StartAngle = 135,
                SweepAngle = 270,
                RimThickness = 10,
                RimColor = Color.FromHex("#0072C6"),
                LabelColor = Color.FromHex("#0072C6"),
                LabelOffset = .1
            };

            var minorTickSettings = new TickSettings
            {
                Length = 6,
                Color = Color.FromHex("#0072C6"),
                Thickness = 3,
                Offset = .5
            };

            scale.MinorTickSettings = minorTickSettings;

            var majorTickSettings = new TickSettings
            {
                Length = 12,
                Color = Color.FromHex("#0072C6"),
                Thickness = 3,
                Offset = .5
            };

            scale.MajorTickSettings = majorTickSettings;

            var needlePointer = new Syncfusion.SfGauge.XForms.NeedlePointer
            {
                Value = 0.5,
                Color = Color.FromHex("#0072C6"), // pointer color
                KnobColor = Color.FromHex("#0072C6"), // pivot color
                Thickness = 5,
                KnobRadius = 20,
                LengthFactor = .8,
            };

            scale.Pointers.Add(needlePointer);

            circulargauge.Scales.Add(scale);

            // Sets the header text for the starting sensor now that the header exists.
            ChangeHeader();
        }
    }
}
