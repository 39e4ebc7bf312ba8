/*
 * Drives the main reading screen. It scans for BLE devices that advertise the singleton's service
 * and connects to one, then turns each message from the shared connection singleton into load,
 * gap, wave-velocity or time values. These values appear in labels, a linear gauge and a live
 * chart. The constructor builds the chart series and wires the button handlers. OnAppearing
 * subscribes MessageHandler and SortFactors to the singleton's GotMessage and GotFactor events,
 * and OnDisappearing removes them, so both handlers run only while the page is shown. SortFactors
 * stores calibration coefficients in Settings, which MessageHandler uses to turn raw counts into
 * units, and the page can also import a semicolon-separated project file into the project and
 * specimen stores.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using Acr.UserDialogs;
using Plugin.BluetoothLE;
using Syncfusion.SfChart.XForms;
using AlviVik.ViewModels;
using AlviVik.DataModels;
using System.Threading.Tasks;
using AlviVik.Helpers;
using System.Globalization;
using Syncfusion.SfGauge.XForms;
using System.Collections.ObjectModel;


namespace AlviVik
{
    //This is the main screen, where all the readings are displayed. This screen is also used
    //if you open a file on a phone or tablet.
    public partial class MainScreen : ContentPage
    {
        /// <summary>
        /// Holds the connection state that this page reads and writes: the connected and discovered
        /// devices, the status subscription, the byte counters and the GotMessage and GotFactor
        /// events.
        /// </summary>
        private ConnSingleton singleton = ConnSingleton.Instance;
        /// <summary>
        /// Names offered in the device picker, rebuilt on each scan that finds devices.
        /// </summary>
        private List<string> BLENames = new List<string>();
        private ProjectsDataAccess projDataAccess;
        private SpecimensDataAccess specDataAccess;
        /// <summary>
        /// The latest readings are kept as formatted strings because later messages parse them
        /// back. The ultrasonic branch divides by the gap in mmValS, the time branch plots knValS
        /// and the zero button subtracts them. Clear and DeviceOnlyClear reset every one of them to
        /// "0".
        /// </summary>
        private string timeS = "0";
        /// <summary>
        /// X value of the next chart point: a fixed base date plus the device's elapsed seconds, so
        /// the "mm:ss" axis reads as elapsed time.
        /// </summary>
        private DateTime time = new DateTime(2015, 1, 1);
        private string knValS = "0";
        private string kipValS = "0";
        private string mmValS = "0";
        private string inValS = "0";
        private string msValS = "0";
        private string ftsValS = "0";
        /// <summary>
        /// readyToStart latches once load reaches Settings.StartLoad, so the automatic clear fires
        /// once per loading. gotPWaveVal freezes the wave label. dispOrLoad picks gap (true) or
        /// load (false) for the gauge, and dispOrTime picks gap (true) or time (false) for the
        /// chart's x axis.
        /// </summary>
        bool readyToStart, gotPWaveVal, dispOrLoad, dispOrTime;
        /// <summary>
        /// Time string from the previous "t" message, used so plotted time never moves backwards.
        /// </summary>
        string previousTime;
        FastLineSeries lineSeries = new FastLineSeries();
        /// <summary>
        /// Points bound as the series' ItemsSource, so adding or clearing updates the chart. Every
        /// Add and Clear on it in this page is posted to the main thread.
        /// </summary>
        private ObservableCollection<DataModel> data;

        //constructor
        public MainScreen(bool fromFile, IncomingFile file)
        {
            // The import is queued rather than run directly, so when the page is built on the main
            // thread it runs after the constructor has created projDataAccess and specDataAccess,
            // which ImportFile uses.
            if (fromFile)
            {
                Device.BeginInvokeOnMainThread(() => ImportFile(file));
            }

            InitializeComponent();

            // Created before the series binds to it at ItemsSource below.
            data = new ObservableCollection<DataModel>();

            // Adds the gauge's scale and pointer, which MessageHandler later reaches with First(),
            // so this must happen before any message arrives.
            ConfigureLinearGauge();

            projDataAccess = new ProjectsDataAccess();
            specDataAccess = new SpecimensDataAccess();

            lineSeries.Label = "Live Data";
            lineSeries.Color = Color.FromHex("#0072C6");
            lineSeries.ItemsSource = data;

            //assigns the binded variables depending on device settings
            if (Settings.Units == false)
            {
                // Units false means metric, so y is plotted in kN; true plots kip. X starts as
                // time, matching dispOrTime's initial false.
                lineSeries.XBindingPath = "date";
                lineSeries.YBindingPath = "kNValue";
            }
            else
            {
                lineSeries.XBindingPath = "date";
                lineSeries.YBindingPath = "kipValue";
            }

            //animation
            lineSeries.EnableAnimation = true;
            lineSeries.AnimationDuration = 1.0;

            //adds items to the chart
            lineChart.Series.Add(lineSeries);

            //event handlers
            ScanButton.Clicked += async (sender, e) =>
            {
                // Where adapter scanning is supported, the found adapter replaces
                // CrossBleAdapter.Current. A failure shows an alert and ends the click before any
                // scan.
                if (CrossBleAdapter.AdapterScanner.IsSupported == true)
                {
                    try
                    {
                        CrossBleAdapter.Current = await CrossBleAdapter.AdapterScanner.FindAdapters();
                    }
                    catch (Exception)
                    {
                        await DisplayAlert("Error", "Bluetooth adapter not detected, please check for hardware issues", "Ok");
                        return;
                    }
                }
                // Emptied before scanning, so the picker lists only devices that
                // singleton.DeviceDiscovered adds during this scan.
                singleton.DiscoveredDevices.Clear();
                // An adapter that is not powered on gets only the offer to open settings; no scan
                // is started.
                if (CrossBleAdapter.Current.Status != AdapterStatus.PoweredOn)
                {
                    bool goToSettings = await DisplayAlert("Warning", "Bluetooth adapter is not responding, please go to settings make sure it is online", "Go To Settings", "Cancel");
                    if (goToSettings == true)
                    {
                        if (CrossBleAdapter.Current.CanOpenSettings() == true)
                        {
                            CrossBleAdapter.Current.OpenSettings();
                        }
                        else
                        {
                            await DisplayAlert("Error", "Could not open settings automatically, please enable Bluetooth adapter manually", "Ok");
                        }
                    }
                }
                else
                {
                    UserDialogs.Instance.ShowLoading("Scanning...");

                    // Only devices advertising the service guid are reported, and each result goes
                    // to singleton.DeviceDiscovered.
                    var scanner = CrossBleAdapter.Current.Scan(new ScanConfig()
                    {
                        ServiceUuids = new List<Guid> { singleton.mldp_service_guid },
                        ScanType = BleScanType.Balanced
                    }).Subscribe(singleton.DeviceDiscovered);

                    // While connected, the connected device is listed first, with a check mark.
                    bool notConnected = singleton.connStatus != "connected";

                    // The scan lasts a fixed 2 seconds under the loading dialog, then disposing
                    // the subscription stops it.
                    await Task.Delay(2000);
                    UserDialogs.Instance.HideLoading();
                    scanner.Dispose(); //stops scanner

                    if (singleton.DiscoveredDevices.Count > 0) //if devices are found, get them from BLENames list to populate the pop up page list
                    {
                        BLENames.Clear();

                        //displays connected device at top of list
                        bool connDeviceAdded = false;
                        // When connected, the connected name with a check mark is added once,
                        // first, followed by other named devices with a different name. For
                        // example, connected "A" with A and B discovered gives "A✓", "B". Unnamed
                        // devices are dropped in both cases.
                        foreach (IDevice dev in singleton.DiscoveredDevices)
                        {
                            if (notConnected == true)
                            {
                                if (!String.IsNullOrWhiteSpace(dev.Name))
                                {
                                    BLENames.Add(dev.Name);
                                }
                            }
                            else
                            {
                                if (connDeviceAdded == false)
                                {
                                    BLENames.Add(singleton.ConnectedDevice.Name + "✓");
                                    connDeviceAdded = true;
                                }

                                if (!String.IsNullOrWhiteSpace(dev.Name) && dev.Name != singleton.ConnectedDevice.Name)
                                {
                                    BLENames.Add(dev.Name);
                                }
                            }
                        }

                        //calls when list is ready
                        Device.BeginInvokeOnMainThread(async () =>
                        {
                            // A null destructive button shows none, so "Disconnect" is offered
                            // only while connStatus is "connected".
                            string act = null;

                            if(singleton.connStatus == "connected")
                            {
                                notConnected = false;
                                act = "Disconnect";
                            }

                            string action = await DisplayActionSheet("Please Choose a LORVOFEN Device", "Cancel", act, BLENames.ToArray());
                            // Disconnect cancels the connection and empties the discovered list
                            // without connecting anything.
                            if (action == "Disconnect") //if user chooses to disconnect from the device
                            {
                                singleton.ConnectedDevice.CancelConnection(); //closes the bluetooth connection
                                singleton.DiscoveredDevices.Clear();
                                return;
                            }

                            //iterates through each list item until it finds a matching device
                            foreach (IDevice d in singleton.DiscoveredDevices)
                            {
                                // Matching is by exact name, so the check-marked entry or Cancel
                                // matches no device and nothing is connected.
                                if (d.Name == action)
                                {
                                    UserDialogs.Instance.ShowLoading("Connecting...");

                                    singleton.ConnectedDevice = d; //sets the connected device to the one that the user chose

                                    // The status subscription is made before ConnectWait, so
                                    // status changes during this connection attempt reach
                                    // singleton.DeviceStatusChanged.
                                    singleton.setToNotify = false;
                                    singleton.statusSub = d.WhenStatusChanged().Subscribe(singleton.DeviceStatusChanged); //creates a subscription for if the devices status changes (on/off)

                                    try
                                    {
                                        // On success the "Connecting..." dialog is not hidden
                                        // here; SortFactors hides it when the device sends the
                                        // "U1" factor.
                                        await d.ConnectWait();

                                        byte[] enableBytes = System.Text.Encoding.UTF8.GetBytes("S");
                                        await d.WriteCharacteristic(singleton.mldp_service_guid, singleton.mldp_char_guid, enableBytes); //writes character value to connected device
                                    }
                                    catch (Exception)
                                    {
                                        // A failed connection or write releases its status
                                        // subscription and tells the user.
                                        singleton.statusSub.Dispose();
                                        // The loading dialog is closed before the alert so the
                                        // alert can be seen.
                                        UserDialogs.Instance.HideLoading();
                                        await DisplayAlert("Error", "Could not connect to " + d.Name + ", please make sure it is turned on and in range", "Ok");
                                    }
                                }
                            }
                        });
                    }
                    else //if no devices found
                    {
                        Device.BeginInvokeOnMainThread(async () =>
                        {
                            //only the connected device is offered, if there is one
                            if (singleton.ConnectedDevice != null && singleton.ConnectedDevice.Status == ConnectionStatus.Connected)
                            {
                                // With no scan results, a still-connected device gets an action
                                // sheet offering only Cancel and Disconnect.
                                BLENames.Clear();
                                BLENames.Add(singleton.ConnectedDevice.Name + "✓");

                                string action = await DisplayActionSheet("Please Choose a LORVOFEN Device", "Cancel", "Disconnect");
                                if (action == "Disconnect")
                                {
                                    singleton.ConnectedDevice.CancelConnection();
                                }
                            }
                            else
                            {
                                // With nothing connected and nothing found, only a notice is
                                // shown.
                                await DisplayActionSheet("No Devices Found", "Ok", null);
                            }
                        });
                    }
                }
            };

            // dcSerial's text is the serial number while connected and empty after disconnect (set
            // by MessageHandler's "1" and "0"), so the prompt appears only while connected.
            dcSerial.Clicked += (sender, e) =>
            {
                Device.BeginInvokeOnMainThread(async () =>
                {
                    //shows prompt to disconnect/connect based on status
                    if (!String.IsNullOrWhiteSpace(dcSerial.Text))
                    {
                        bool result = await DisplayAlert(dcSerial.Text, "Disconnect from device?", "Ok", "Cancel");
                        if(result == true)
                        {
                            singleton.ConnectedDevice.CancelConnection();
                        }
                    }
                });
            };

            SettingsButton.Clicked += async (sender, e) =>
            {
                    await Navigation.PushAsync(new SettingsHub());
            };

            CalibrationButton.Clicked += async (sender, e) =>
            {
                // Calibration opens only while connected and after the entered text equals the
                // fixed password; a cancelled prompt does nothing.
                if (singleton.connStatus == "connected")
                {
                    PromptResult result = await UserDialogs.Instance.PromptAsync(new PromptConfig()
                    .SetTitle("Enter Password")
                    .SetPlaceholder("Password")
                    .SetInputMode(InputType.Password)
                    .SetCancellable(true)
                    .SetCancelText("Cancel")
                    .SetOkText("Ok")
                   );
                   
                    if(result.Ok == true)
                    {
                        if(result.Text == "<CALIBRATION_PASSWORD>")
                        {
                            await Navigation.PushAsync(new CalibrationHub());
                        }
                        else
                        {
                            await DisplayAlert("Error", "Wrong Password", "Ok");
                        }
                    }
                }
                else
                {
                    await DisplayAlert("Error", "No LORVOFEN-2W detected, please check connection status and try again", "Ok");
                }
            };

            ProjectButton.Clicked += async (sender, e) =>
            {
                await Navigation.PushAsync(new ProjectsHub());
            };

            resetBtn.Clicked += async (sender, e) =>
            {
                // Sends the device's reset commands and empties the chart and readings; see Clear.
                Clear();
            };

            //binds the progress bar (ViewModel) to the view (file containing the actual visual data)
            BindingContext = new ProgressViewModel(UserDialogs.Instance);

            //allows for screen orientation change to show different presets of layout
            this.SizeChanged += (sender, e) =>
            {
                // Portrait shows relLay and landscape shows sLay. A square page counts as
                // landscape because IsPortrait needs width strictly below height.
                if (IsPortrait(this))
                {
                    relLay.IsVisible = true;
                    sLay.IsVisible = false;
                }
                else
                {
                    relLay.IsVisible = false;
                    sLay.IsVisible = true;
                }
            };
        }

        /// <summary>
        /// Order matters here: readings are reset, the handlers are subscribed, then the device is
        /// asked for factors, so the replies reach SortFactors on this page.
        /// </summary>
        protected override async void OnAppearing()
        {
            base.OnAppearing();

            // Starts each visit with an empty chart and zeroed labels, without sending commands to
            // the device.
            DeviceOnlyClear();

            //makes sure labels updated even when UpdateLabels() in ChangeChartTapped() isn't called
            Device.BeginInvokeOnMainThread(() =>
            {
                UpdateLabels();
            });

            //sets up message received event handler
            singleton.GotMessage += MessageHandler;
            singleton.GotFactor += SortFactors;

            // Skipped when the previous page recorded itself as "first". Otherwise "Q" then "P"
            // ask the device to resend its factors.
            if (singleton.lastPage != "first")
            {
                await singleton.SendString("Q"); //tells the device to send LORVOFEN factors
                await singleton.SendString("P"); //tells device to send all factors
            }

            singleton.lastPage = "main";
        }

        protected override void OnDisappearing()
        {
            // Counters are reset and both handlers removed, so a hidden page stops updating.
            // Removing them also prevents a second subscription when OnAppearing runs again.
            singleton.byteNo = 0;
            singleton.CounterF = 0;
            singleton.GotMessage -= MessageHandler;
            singleton.GotFactor -= SortFactors;

            base.OnDisappearing();
        }

        private async void ZeroButton_Clicked(object sender, EventArgs e)
        {
            if (singleton.connStatus == "connected")
            {
                // Zeroing requires a live connection because it uses the latest received reading.
                bool answer = await DisplayAlert("Confirmation", "Zero current sensor?", "Ok", "Cancel");
                if (answer == true)
                {
                    double temp = 0;

                    // Zeroing folds the shown reading into the constant term. With loadConst 0.5
                    // and a load of 1.20 kN, loadConst becomes 0.5 - 1.20 = -0.70, so the same
                    // voltage now gives 0.00. The new constant is stored in Settings and sent as
                    // "T " then "L0<value>" with a newline. Gap does the same with mmValS and
                    // "D0". The load path always uses the kN string, even when kip is displayed.
                    if (!dispOrLoad)
                    {
                        // If the string does not parse, temp stays 0 and the constant is
                        // unchanged.
                        double.TryParse(knValS, out temp);
                        Settings.loadConst = Settings.loadConst - temp;
                        await singleton.SendString("T ");
                        // The device reads numbers with a decimal point, whatever the phone's
                        // culture.
                        await singleton.SendString("L0" + Settings.loadConst.ToString(CultureInfo.InvariantCulture) + "\n");

                    }
                    else
                    {
                        double.TryParse(mmValS, out temp);
                        Settings.dispConst = Settings.dispConst - temp;
                        await singleton.SendString("T ");
                        await singleton.SendString("D0" + Settings.dispConst.ToString(CultureInfo.InvariantCulture) + "\n");
                    }
                }
            }
            else
            {
                await DisplayAlert("Error", "No connection detected, please connect to a device to get current values.", "Ok");
            }
        }

        //event handler to change the meter display from either load or gap
        void OnPanUpdated(Object sender, PanUpdatedEventArgs e)
        {
            GestureStatus mode = e.StatusType;

            // Only a completed pan toggles, so one swipe flips the gauge once rather than on every
            // move.
            if (mode == GestureStatus.Completed)
            {
                dispOrLoad = !dispOrLoad;

                //makes sure labels updated
                Device.BeginInvokeOnMainThread(() =>
                {
                    UpdateLabels();
                });
            }
        }

        /// <summary>
        /// Each tap flips dispOrTime and builds a new axis. False gives a time axis with "mm:ss"
        /// labels and x bound to "date". True gives a numeric gap axis with x bound to the mm or
        /// inch value. Y stays load in kN or kip, following Settings.Units as in the constructor.
        /// </summary>
        void ChartClicked(object sender, EventArgs e)
        {
            dispOrTime = !dispOrTime;

            //changes the chart view.
            if (dispOrTime == false)
            {
                lineChart.Title.Text = "Load vs. Time";
                DateTimeAxis primaryAxis = new DateTimeAxis();
                primaryAxis.ShowMajorGridLines = false;
                primaryAxis.ShowMinorGridLines = false;
                lineChart.PrimaryAxis = primaryAxis;
                lineChart.PrimaryAxis.Title.Text = "Time";
                lineChart.PrimaryAxis.LabelStyle.LabelFormat = "mm:ss";

                if (Settings.Units == false)
                {
                    lineSeries.XBindingPath = "date";
                    lineSeries.YBindingPath = "kNValue";
                }
                else
                {
                    lineSeries.XBindingPath = "date";
                    lineSeries.YBindingPath = "kipValue";
                }
            }
            else
            {
                lineChart.Title.Text = "Load vs. Gap";
                NumericalAxis primaryAxis = new NumericalAxis();
                primaryAxis.ShowMajorGridLines = false;
                lineChart.PrimaryAxis = primaryAxis;
                lineChart.PrimaryAxis.Title.Text = "Gap";

                if (Settings.Units == false)
                {
                    lineSeries.XBindingPath = "mmValue";
                    lineSeries.YBindingPath = "kNValue";
                }
                else
                {
                    lineSeries.XBindingPath = "inValue";
                    lineSeries.YBindingPath = "kipValue";
                }
            }
        }
    
        //sets up the linear gauge view when displaying load/gap values
        private void ConfigureLinearGauge()
        {
            // The scale runs from 0 to 100 percent. MessageHandler moves the pointer by the
            // percentage of the 5 V input range, not by the unit value shown in digitalGauge.
            LinearScale scale = new LinearScale()
            {
                MinimumValue = 0,
                MaximumValue = 100,
                Interval = 20, 
                ScaleBarLength = 145,// This property is used to set the length of the scale bar.
                ScaleBarColor = Color.White,// This property is used to set the color of the scale bar.
                LabelColor = Color.White,
                MinorTicksPerInterval = 1, // This property is used to display the minor tick's count of the scale.
                ScaleBarSize = 5, // This property is used to set the size of the scale bar.
                ScalePosition = ScalePosition.BackWard, // This property is used to set the ScalePosition of the scale as back.
                LabelPostfix = "%",
                LabelOffset = 0.1
            };

            // The pointer starts at 50 until the first load or gap message moves it.
            BarPointer barPointer = new BarPointer()
            {
                Value = 50,
                Thickness = 10, // This property is used to set the thickness of the pointer.
                EnableAnimation = true,
                Color = Color.Green,
            };

            // Add the scale and pointers in Gauge.
            scale.Pointers.Add(barPointer);
            // One scale with one pointer; MessageHandler relies on reaching them with First().
            sensorGauge.Scales.Add(scale);
        }

        //sets the starting LORVOFEN settings
        private async void SetLORVOFENSettings()
        {
            //no state
            await singleton.SendString("T ");
            // Each setting is sent as "T " then "S<n><value>" with a newline, for n from 0 to 6.
            // Every send is awaited, so the commands go out in this order.
            await singleton.SendString("S0" + 0 + "\n");

            //no avg time
            await singleton.SendString("T ");
            await singleton.SendString("S1" + 1 + "\n");

            //digi filter 2 (medium)
            await singleton.SendString("T ");
            await singleton.SendString("S2" + 1 + "\n");

            //0.220 sec time unit
            await singleton.SendString("T ");
            await singleton.SendString("S3" + 0 + "\n");

            //20 kN
            await singleton.SendString("T ");
            await singleton.SendString("S4" + 20 + "\n");

            //auto start
            await singleton.SendString("T ");
            await singleton.SendString("S5" + 0 + "\n");

            //0.20 in
            await singleton.SendString("T ");
            // Invariant culture writes 0.2 with a decimal point on any phone.
            await singleton.SendString("S6" + 0.20.ToString(CultureInfo.InvariantCulture) + "\n");
        }

        //used to toggle visibility of views when changing orientation
        static bool IsPortrait(Page p)
        {
            // Equal width and height returns false, so a square page is treated as landscape.
            return p.Width < p.Height;
        }

        /// <summary>
        /// Titles follow Settings.Units and, for the meter, dispOrLoad; the wave labels follow
        /// Settings.ULTEnabled. Callers post this to the main thread because it sets view
        /// properties.
        /// </summary>
        private void UpdateLabels()
        {
            //updates labels if the units have changed
            if (Settings.Units == false)
            {
                loadTitleLbl.Text = "Load, kN";
                gapTitleLbl.Text = "Gap, mm";
                pkLoadTitleLbl.Text = "Peak Load, kN";
                pwaveTitleLbl.Text = "P-Wave Vel., m/s";

                if (dispOrLoad == false)
                {
                    meterTitle.Text = "Load, kN";
                }
                else
                {
                    meterTitle.Text = "Gap, mm";
                }
            }
            else
            {
                loadTitleLbl.Text = "Load, kip";
                gapTitleLbl.Text = "Gap, in";
                pkLoadTitleLbl.Text = "Peak Load, kip";
                pwaveTitleLbl.Text = "P-Wave Vel., ft/s";

                if (dispOrLoad == false)
                {
                    meterTitle.Text = "Load, kip";
                }
                else
                {
                    meterTitle.Text = "Gap, in";
                }
            }

            //hides or unhides ULT labels based on if ULT features are enabled
            if(Settings.ULTEnabled == false)
            {
                pwaveLbl.IsVisible = false;
                pwaveTitleLbl.IsVisible = false;
            }
            else
            {
                pwaveLbl.IsVisible = true;
                pwaveTitleLbl.IsVisible = true;
            }
        }
        
        /// <summary>
        /// Sends "S", waits 500 ms, sends "R", then resets the counters, chart, labels and stored
        /// readings. It waits 500 ms again and requests factors with "Q" and "P". Because it is
        /// async void, a caller such as MessageHandler continues as soon as the first send is
        /// awaited.
        /// </summary>
        private async void Clear()
        {
            await singleton.SendString("S");
            await Task.Delay(500);
            await singleton.SendString("R");
            singleton.byteNo = 0;
            singleton.CounterF = 0;

            Device.BeginInvokeOnMainThread(() =>
            {
                if (data.Count > 0)
                {
                    data.Clear();
                }

                // Resetting pkLoadLbl to "0" also restarts peak tracking, because MessageHandler
                // compares new loads with this label's text.
                loadLbl.Text = "0";
                gapLbl.Text = "0";
                pkLoadLbl.Text = "0";
                pwaveLbl.Text = "0";
            });

            knValS = "0";
            kipValS = "0";
            mmValS = "0";
            inValS = "0";
            msValS = "0";
            ftsValS = "0";
            timeS = "0";
            // Putting time back at the base date makes the next recording start at 00:00.
            time = new DateTime(2015, 1, 1);
            // Clearing the flag lets the wave label update again on the next "r" message.
            gotPWaveVal = false;

            await Task.Delay(500);
            await singleton.SendString("Q");
            await singleton.SendString("P");
        }

        //clears certain values even if data from device is NOT streaming
        private void DeviceOnlyClear()
        {
            // Performs the same local reset as Clear but sends nothing to the device. OnAppearing
            // uses it when the page opens.
            singleton.byteNo = 0;
            singleton.CounterF = 0;

            Device.BeginInvokeOnMainThread(() =>
            {
                if (data.Count > 0)
                {
                    data.Clear();
                }

                loadLbl.Text = "0";
                gapLbl.Text = "0";
                pkLoadLbl.Text = "0";
                pwaveLbl.Text = "0";
            });

            knValS = "0";
            kipValS = "0";
            mmValS = "0";
            inValS = "0";
            msValS = "0";
            ftsValS = "0";
            timeS = "0";
            time = new DateTime(2015, 1, 1);
            gotPWaveVal = false;
        }

        //if a message is received event handler
        private void MessageHandler(string PLTmessage)
        {
            // A message is one tag letter plus a numeric payload: "l" load, "d" gap, "r"
            // ultrasonic, "t" time, "0" and "1" connection status. For example, "l512" gives s "l"
            // and m "512". A one-character message keeps m at "0".
            string s = "0";
            string m = "0";

            //if this is false, it's neither load nor gap only time or conn status
            if (PLTmessage.Length > 1)
            {
                s = PLTmessage.Substring(0, 1);
                m = PLTmessage.Substring(1);
            }
            else
            {
                s = PLTmessage;
            }

            int res;
            // A payload that does not parse leaves res at 0. Counts become volts over a 5 V range
            // with singleton.BITS bits. With BITS 10, 512 gives 5 * 512 / 1024 = 2.5 V and 50
            // percent.
            int.TryParse(m, out res);
            double voltage = ((5.0 * res) / Math.Pow(2, singleton.BITS));
            double percentage = (voltage / 5 * 100);

            //LOAD
            if (s == "l")
            {
                // Load is a cubic in volts, with coefficients stored by SortFactors. With loadLin
                // 4, the other coefficients 0 and 2.5 V, this gives 10 kN and 10 / 4.4482 ≈ 2.25
                // kip.
                double kNTemp = Settings.loadConst + Settings.loadLin * voltage + Settings.loadQuad * Math.Pow(voltage, 2) + Settings.loadCubic * Math.Pow(voltage, 3);
                double kipTemp = kNTemp / 4.4482;

                knValS = kNTemp.ToString("F2");
                kipValS = kipTemp.ToString("F2");

                //automatically starts graphing if sensor is loaded/unloaded
                if (kNTemp >= Settings.StartLoad && readyToStart == false)
                {
                    // Rising through StartLoad clears the previous run once. readyToStart stays
                    // true until load falls below StartLoad, and the next rise clears again.
                    Clear();
                    readyToStart = true;
                }
                else if (kNTemp < Settings.StartLoad)
                {
                    readyToStart = false;
                }

                if (Settings.Units == false)
                {
                    // The peak lives in pkLoadLbl's text, in the unit currently displayed; the
                    // update is posted to the main thread.
                    if (kNTemp > Convert.ToDouble(pkLoadLbl.Text))
                    {
                        Device.BeginInvokeOnMainThread(() =>
                        {
                            pkLoadLbl.Text = knValS;
                        });
                    }

                    Device.BeginInvokeOnMainThread(() =>
                    {
                        loadLbl.Text = knValS;

                        // The gauge shows load only while dispOrLoad is false; loadLbl updates
                        // either way.
                        if (dispOrLoad == false)
                        {
                            digitalGauge.Text = knValS;
                            sensorGauge.Scales.First().Pointers.First().Value = percentage;
                        }
                    });
                }
                else
                {
                    if (kipTemp > Convert.ToDouble(pkLoadLbl.Text))
                    {
                        Device.BeginInvokeOnMainThread(() =>
                        {
                            pkLoadLbl.Text = kipValS;
                        });
                    }

                    Device.BeginInvokeOnMainThread(() =>
                    {
                        loadLbl.Text = kipValS;

                        if (dispOrLoad == false)
                        {
                            digitalGauge.Text = kipValS;
                            sensorGauge.Scales.First().Pointers.First().Value = percentage;
                        }
                    });
                }
            }
            //GAP
            else if (s == "d")
            {
                // Gap uses its own cubic in volts, and CrossheadPosition is multiplied by 25.4
                // before it is added to the millimetre value. A result of 25.4 mm gives 1.000 in.
                double mmTemp = Settings.dispConst + Settings.dispLin * voltage + Settings.dispQuad * Math.Pow(voltage, 2)
                    + Settings.dispCubic * Math.Pow(voltage, 3) + (25.4 * Settings.CrossheadPosition);
                double inTemp = mmTemp / 25.4;

                mmValS = mmTemp.ToString("F2");
                // Inches keep three decimals and millimetres two.
                inValS = inTemp.ToString("F3");

                if (Settings.Units == false)
                {
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        gapLbl.Text = mmValS;

                        // The gauge shows gap only while dispOrLoad is true; gapLbl updates either
                        // way.
                        if (dispOrLoad == true)
                        {
                            digitalGauge.Text = mmValS;
                            sensorGauge.Scales.First().Pointers.First().Value = percentage;
                        }
                    });
                }
                else
                {
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        gapLbl.Text = inValS;

                        if (dispOrLoad == true)
                        {
                            digitalGauge.Text = inValS;
                            sensorGauge.Scales.First().Pointers.First().Value = percentage;
                        }
                    });
                }
            }
            //ULTRASONIC
            else if (s == "r")
            {
                // FaceToFace is subtracted from the calibrated reading, and 1000 times the current
                // gap in mmValS is divided by the result. A gap of 50 and a result of 12.5 give
                // 4000, shown as m/s; times 3.2808 this is 13123 ft/s.
                double msTemp = ((Settings.PWaveConst + Settings.PWaveLin * voltage) - Settings.FaceToFace);
                double p = (1000 * Convert.ToDouble(mmValS)) / msTemp;
                double ftsTemp = p * 3.2808;

                msValS = p.ToString("F0");
                ftsValS = ftsTemp.ToString("F0");

                // Until gotPWaveVal is set, the label updates on each message. Once knValS exceeds
                // ULTThresh, the flag is set and later messages leave the label frozen. Voltage
                // below 0.5 V shows "OFF" and above 4.5 V shows "NC"; either one clears the flag
                // again.
                if (gotPWaveVal == false)
                {
                    if(Convert.ToDouble(knValS) > Settings.ULTThresh)
                    {
                        gotPWaveVal = true;
                    }

                    if (voltage < 0.5)
                    {
                        Device.BeginInvokeOnMainThread(() =>
                        {
                            pwaveLbl.Text = "OFF";
                        });
                        gotPWaveVal = false;
                    }
                    else if (voltage > 4.5)
                    {
                        Device.BeginInvokeOnMainThread(() =>
                        {
                            pwaveLbl.Text = "NC";
                        });
                        gotPWaveVal = false;
                    }
                    else if (Settings.Units == false)
                    {
                        Device.BeginInvokeOnMainThread(() =>
                        {
                            pwaveLbl.Text = msValS;
                        });
                    }
                    else
                    {
                        Device.BeginInvokeOnMainThread(() =>
                        {
                            pwaveLbl.Text = ftsValS;
                        });
                    }
                }
            }
            //TIME
            else if (s == "t")
            {
                previousTime = timeS;

                if (Convert.ToInt16(singleton.mldpArray.ElementAt(2)) < 10)
                {
                    timeS = $"{singleton.mldpArray.ElementAt(1)}{NumberFormatInfo.CurrentInfo.NumberDecimalSeparator}0{singleton.mldpArray.ElementAt(2)}";
                }
                else
                {
                    timeS = $"{singleton.mldpArray.ElementAt(1)}{NumberFormatInfo.CurrentInfo.NumberDecimalSeparator}{singleton.mldpArray.ElementAt(2)}";
                }

                //makes sure time never goes back
                if (Convert.ToDouble(timeS) < Convert.ToDouble(previousTime))
                {
                    // A smaller time keeps the previous value, so the chart's x axis never
                    // decreases.
                    timeS = previousTime;
                }
                else
                {
                    // Points are plotted only while the stored load is above StartLoad, so an
                    // unloaded sensor adds nothing to the chart.
                    if (Convert.ToDouble(knValS) > Settings.StartLoad)
                    {
                        Device.BeginInvokeOnMainThread(() =>
                        {
                            //add the data to chart
                            data.Add(new DataModel(time, Convert.ToDouble(knValS), Convert.ToDouble(kipValS), Convert.ToDouble(mmValS), Convert.ToDouble(inValS)));
                        });

                        //fix the time, it may mess up because the clock on the board is slower than the timestamp on the app
                        time = new DateTime(2015, 1, 1);
                        // Time is rebuilt from the base date using the device's own seconds rather
                        // than being accumulated. A timeS of "12.05" places the next point at
                        // 00:12 on the "mm:ss" axis.
                        time = time.AddSeconds(Convert.ToDouble(timeS)); //sets time to the number of seconds passed
                    }
                }
            }
            //connection update: disconnected
            else if (s == "0")
            {
                // Emptying dcSerial's text also stops its click handler from offering a
                // disconnect.
                Device.BeginInvokeOnMainThread(() =>
                {
                    dcSerial.Text = "";

                    if (Device.RuntimePlatform == Device.UWP)
                    {
                        dcSerial.Icon = null;
                    }
                });
            }
            //connection update: connected
            else if (s == "1")
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    // The serial number from Settings is shown while connected, and its click then
                    // offers to disconnect.
                    dcSerial.Text = Settings.SerialNumber;

                    if (Device.RuntimePlatform == Device.UWP)
                    {
                        dcSerial.Icon = "Online-64.png";
                    }
                });
            }
        }

        //sorts through LORVOFEN factors from device
        private async void SortFactors(string factor)
        {
            // A factor is a two-character id plus a value, so "L11.25" sets loadLin to 1.25. L0 to
            // L3 are the load cubic's coefficients, D0 to D3 the gap's, and O0 to O2 feed the
            // ultrasonic formula. An unknown id changes nothing. A lone id such as "L0" has an
            // empty value and stores 0.
            string id = "0";
            string val = "0";

            if (factor.Length > 1)
            {
                id = factor.Substring(0, 2);
                val = factor.Substring(2);
            }
            else
            {
                id = factor;
            }

            double temp;
            // If the value doesn't parse, temp is 0 and that 0 is stored in the matched factor. The
            // device writes numbers with a decimal point, whatever the phone's culture.
            double.TryParse(val, NumberStyles.Float, CultureInfo.InvariantCulture, out temp);
            //actual factors
            if (id == "L0")
            {
                Settings.loadConst = (temp);
            }
            if (id == "L1")
            {
                Settings.loadLin = (temp);
            }
            if (id == "L2")
            {
                Settings.loadQuad = (temp);
            }
            if (id == "L3")
            {
                Settings.loadCubic = (temp);
            }
            if (id == "D0")
            {
                Settings.dispConst = (temp);
            }
            if (id == "D1")
            {
                Settings.dispLin = (temp);
            }
            if (id == "D2")
            {
                Settings.dispQuad = (temp);
            }
            if (id == "D3")
            {
                Settings.dispCubic = (temp);
            }
            if (id == "O0")
            {
                Settings.PWaveConst = (temp);
            }
            if (id == "O1")
            {
                Settings.PWaveLin = (temp);
            }
            if (id == "O2")
            {
                Settings.FaceToFace = (temp);
            }

            //doesn't show when population is complete 
            if (id == "U1")
            {
                // On "U1" the page asks for the factors again with "Q" and "P", then hides the
                // loading dialog left open after connecting.
                await singleton.SendString("Q"); //tells the device to send LORVOFEN factors
                await singleton.SendString("P"); //tells device to send all factors
                UserDialogs.Instance.HideLoading();
            }
        }

        /// <summary>
        /// Reads a semicolon-separated file in which each header row at a fixed index keeps its
        /// value in column 1, and specimen rows start at index 16. Row 6 reading "SI" means metric;
        /// anything else means imperial. Row 13 having four or more columns marks the project as
        /// tensile. A missing row or column, or a number that fails to parse, throws and is
        /// reported by the catch below.
        /// </summary>
        private async void ImportFile(IncomingFile fileToParse)
        {
            var hubPage = new ProjectsHub();
            // The projects hub is opened on its second child page once the import succeeds.
            hubPage.CurrentPage = hubPage.Children[1];
            List<Specimen> specListForProject = new List<Specimen>();
            try
            {
                string projectName = "N/A";
                string makeModel = "N/A";
                string cNumber = "N/A";
                string specdim = "N/A"; 
                string utmname = "N/A";
                string setter = "N/A";
                string addID = "N/A";

                string sampleIDtype = "1/1";
                bool unitType = false; //true = imperial, false = metric
                bool tensile = false; //true = tensile, //false = compression

                // Splitting on '\n' alone leaves any '\r' at the end of each line, which is why
                // row 6 is trimmed before comparing.
                string[] fileLines = fileToParse.Content.Split('\n');

                projectName = fileLines[1].Split(';')[1];
                sampleIDtype = fileLines[3].Split(';')[1];
                cNumber = fileLines[5].Split(';')[1];
                makeModel = fileLines[9].Split(';')[1];
                specdim = fileLines[8].Split(';')[1];
                utmname = fileLines[7].Split(';')[1];
                setter = fileLines[10].Split(';')[1];
                addID = fileLines[11].Split(';')[1];
                if (fileLines[6].Split(';')[1].Trim() == "SI")
                {
                    unitType = false;
                }
                else
                {
                    unitType = true;
                }

                if (fileLines[13].Split(';').Length >= 4)
                {
                    tensile = true;
                }
                else
                {
                    tensile = false;
                }

                // The project is created with specimenListForProject still empty; specimens are
                // read only after the project is saved.
                projDataAccess.ImportProject(projectName, makeModel, cNumber, specdim, utmname, setter, addID, sampleIDtype, unitType, tensile, specListForProject);

                // Specimens are read only if saving the newest project returns true; false shows
                // the same-name alert. A failure while reading rows leaves the project and any
                // specimens already saved in place.
                if (projDataAccess.SaveProject(projDataAccess.Projects.Last()) == true)
                {
                    //loops through each line starting at 16 as that's where specimens begin
                    for (int i = 16; i < fileLines.Length; i++)
                    {
                        // A blank line, such as the one after a final newline, holds no specimen.
                        if (string.IsNullOrWhiteSpace(fileLines[i]))
                            continue;

                        // Column 0 is an integer, column 1 is text and columns 2 to 8 are numbers.
                        // Tensile rows add columns 9 and 10; compression rows use column 9 and set
                        // ms to 0. Numbers parse in the phone's current culture.
                        string[] specLine = fileLines[i].Split(';');

                        double a, b, m, u, d, v, s, du, ms;

                        // Metric values are taken as they stand. Imperial values are scaled:
                        // columns 2 to 4 by 25.4, column 5 and the last used column by 4.448,
                        // columns 6 to 8 by 6.895, and tensile column 9 divided by 3.281. For
                        // example, 2 in column 2 becomes 50.8.
                        if (unitType == false)
                        {
                            a = Convert.ToDouble(specLine[2]);
                            b = Convert.ToDouble(specLine[3]);
                            m = Convert.ToDouble(specLine[4]);

                            u = Convert.ToDouble(specLine[5]);
                            d = Convert.ToDouble(specLine[6]);
                            v = Convert.ToDouble(specLine[7]);
                            s = Convert.ToDouble(specLine[8]);

                            if (tensile == true)
                            {
                                ms = Convert.ToDouble(specLine[9]);
                                du = Convert.ToDouble(specLine[10]);
                            }
                            else
                            {
                                ms = 0.0;
                                du = Convert.ToDouble(specLine[9]);
                            }
                        }
                        else
                        {
                            //converts imperial values to metric
                            a = Convert.ToDouble(specLine[2]) * 25.4;
                            b = Convert.ToDouble(specLine[3]) * 25.4;
                            m = Convert.ToDouble(specLine[4]) * 25.4;

                            u = Convert.ToDouble(specLine[5]) * 4.448;
                            d = Convert.ToDouble(specLine[6]) * 6.895;
                            v = Convert.ToDouble(specLine[7]) * 6.895;
                            s = Convert.ToDouble(specLine[8]) * 6.895;

                            if (tensile == true)
                            {
                                ms = Convert.ToDouble(specLine[9]) / 3.281;
                                du = Convert.ToDouble(specLine[10]) * 4.448;
                            }
                            else
                            {
                                ms = 0.0;
                                du = Convert.ToDouble(specLine[9]) * 4.448;
                            }
                        }

                        specDataAccess.AddNewSpecimen(Convert.ToInt32(specLine[0]), a, b, m, d, v, u, s, specLine[1], 
                            du, ms, projectName);

                        // The specimen just added is taken as the last in the list, saved, and
                        // appended to the project. The project is then updated after every row.
                        Specimen tempSpec = specDataAccess.Specimens.Last();
                        specDataAccess.SaveSpecimen(tempSpec);

                        specListForProject.Add(tempSpec);

                        Project tempProj = projDataAccess.GetProject(projectName);
                        tempProj.Specimens.Add(tempSpec);
                        projDataAccess.UpdateProject(tempProj);
                    }

                    // The success alert and the hub page come only after every row has been read.
                    await DisplayAlert("Project Imported", fileToParse.Name + " was successfully imported.", "Ok");
                    await Navigation.PushAsync(hubPage);
                }
                else
                {
                    await DisplayAlert("Error", "Imported project has the same name as existing project", "Ok");
                }
            }
            catch (Exception)
            {
                // A file that does not follow the layout above stops the import, and the user is told.
                await DisplayAlert("Error", fileToParse.Name + " could not be imported, please check the file", "Ok");
            }
        }
    }
}
