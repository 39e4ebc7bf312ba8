using System;
using System.Collections.Generic;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using System.Collections.ObjectModel;
using Acr.UserDialogs;
using AlviVik.Helpers;
using Plugin.BluetoothLE;
using System.Text;
using System.Globalization;

namespace AlviVik
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class FirstConnectionScreen : ContentPage
    {
        /// <summary>
        /// Connection state lives in the shared singleton so later screens see the same device and
        /// subscriptions.
        /// </summary>
        ConnSingleton singleton = ConnSingleton.Instance;
        ObservableCollection<BLEDevice> devices = new ObservableCollection<BLEDevice>();

        public FirstConnectionScreen(bool fromFile)
        {
            InitializeComponent();
            // The list is bound once; later Clear and Add calls on the ObservableCollection
            // refresh the view without rebinding.
            deviceListView.ItemsSource = devices;
            // Records this page as the last one shown in the shared singleton.
            singleton.lastPage = "first";
            if (fromFile)
            {
                // Not awaited, so the constructor finishes and the page builds while the alert is
                // showing.
                DisplayAlert("Error", "Please complete first setup before attempting to open files", "Ok");
            }

            HelpButton.Clicked += async (sender, e) =>
            {
                var answer = await DisplayAlert("Help", "A LORVOFEN device must be connected before proceeding; press the Bluetooth button to look for nearby devices. Make sure device is turned on.", "EVNOTRA Support", "Ok");
                if (answer)
                {
                    Device.OpenUri(new Uri("http://www.evnotra.example/?s=support&p=contact"));
                }
            };

            //ScanButton event handler. Gets an adapter if there isn't one present, displays
            //errors if they come up and clears the device list before adding the new ones
            ScanButton.Clicked += async (sender, e) =>
            {
                // An adapter is only picked where the scanner is supported; elsewhere the existing
                // CrossBleAdapter.Current is used as is.
                if (CrossBleAdapter.AdapterScanner.IsSupported)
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

                // Cleared before the power check, so the found-device list only ever holds results
                // from the latest scan.
                singleton.DiscoveredDevices.Clear();
                // Scanning is skipped while the adapter is off; the handler returns whether or not
                // the user opens settings.
                if (CrossBleAdapter.Current.Status != AdapterStatus.PoweredOn)
                {
                    var go_to_settings = await DisplayAlert("Warning", "Bluetooth adapter is not responding, please go to settings make sure it is online", "Go To Settings", "Cancel");
                    if (go_to_settings)
                    {
                        if (CrossBleAdapter.Current.CanOpenSettings())
                        {
                            CrossBleAdapter.Current.OpenSettings();
                        }
                        else
                        {
                            await DisplayAlert("Error", "Could not open settings automatically, please enable Bluetooth adapter manually", "Ok");
                        }
                    }

                    return;
                }

                //start scanning for devices
                UserDialogs.Instance.ShowLoading("Scanning...");
                // Only devices advertising the MLDP service are reported, and each result goes to
                // singleton.DeviceDiscovered.
                IDisposable scan = CrossBleAdapter.Current.Scan(new ScanConfig() { ScanType = BleScanType.Balanced, ServiceUuids = new List<Guid> { singleton.mldp_service_guid } })
                                                         .Subscribe(singleton.DeviceDiscovered);
                // Fixed two-second scan window; disposing the subscription afterwards stops the
                // scan.
                await System.Threading.Tasks.Task.Delay(2000);
                UserDialogs.Instance.HideLoading();
                scan.Dispose();
                //done scanning; check if there was anything found

                //if there are devices in the list of devices, populates the list
                if (singleton.DiscoveredDevices.Count > 0)
                {
                    devices.Clear();
                    foreach (var dev in singleton.DiscoveredDevices)
                    {
                        // Devices without a name are left out because a tap finds its device again
                        // by name.
                        if (dev.Name != null)
                        {
                            // List changes are made on the UI thread because the bound ListView
                            // observes this collection.
                            Xamarin.Forms.Device.BeginInvokeOnMainThread(() =>
                            {
                                devices.Add(new BLEDevice { DisplayName = dev.Name });
                            });
                        }
                    }
                }
                else //if not, display error
                {
                    var answer = await DisplayAlert("Error", "No LORVOFEN Devices found within range, please contact EVNOTRA if the problem persists", "EVNOTRA Support", "Ok");
                    if (answer)
                    {
                        Device.OpenUri(new Uri("http://www.evnotra.example/?s=support&p=contact"));
                    }
                }
            };
        }

        //handles tapping on a LORVOFENDevice
        async private void Handle_ItemTapped(object sender, ItemTappedEventArgs e)
        {
            // Each list item is a BLEDevice built from a discovered device's name, so only the
            // name can be matched back.
            var tapped = (BLEDevice)e.Item;
            //find the device in the singleton that was tapped
            foreach (IDevice dev in singleton.DiscoveredDevices)
            {
                if (dev.Name == tapped.DisplayName)
                {
                    //show loading dialogue until device is connected
                    UserDialogs.Instance.ShowLoading("Connecting...");

                    //set the singleton's connected device
                    singleton.ConnectedDevice = dev;
                    //setup the status subscription to check if device is successfully connected
                    //in case of errors
                    singleton.statusSub = dev.WhenStatusChanged().Subscribe(singleton.DeviceStatusChanged);

                    try
                    {
                        // The write below only runs once the connection has completed.
                        await dev.ConnectWait();
                        //S will start on the device. This cannot be changed.
                        byte[] payload = Encoding.UTF8.GetBytes("S");

                        //send over MLDP service the payload of encoded 'S'
                        await dev.WriteCharacteristic(singleton.mldp_service_guid, singleton.mldp_char_guid, payload);

                        //go to the main screen to start
                        Application.Current.MainPage = new NavigationPage(new MainScreen(false, null));
                    }
                    catch (Exception)
                    {
                        // A failed connection or write leaves this screen as it was: the status
                        // subscription is released, so a second tap does not add another.
                        singleton.statusSub.Dispose();
                        UserDialogs.Instance.HideLoading();
                        await DisplayAlert("Error", "Could not connect to " + dev.Name + ", please make sure it is turned on and in range", "Ok");
                    }
                }
            }
            //clear ListView to prevent double clicks
            ((ListView)sender).SelectedItem = null;
        }

        public void SetIncomingFile(IncomingFile file)
        {
        }

        //sends the default sensor settings to the device
        private async void SetLORVOFENSettings()
        {
            // Each setting is sent as "T " followed by the index and value, in order S0 to S6; for
            // example index 4 with 20 gives "S420\n".
            await singleton.SendString("T ");
            await singleton.SendString("S0" + 0 + "\n");
            await singleton.SendString("T ");
            await singleton.SendString("S1" + 1 + "\n");
            await singleton.SendString("T ");
            await singleton.SendString("S2" + 1 + "\n");
            await singleton.SendString("T ");
            await singleton.SendString("S3" + 0 + "\n");
            await singleton.SendString("T ");
            await singleton.SendString("S4" + 20 + "\n");
            await singleton.SendString("T ");
            await singleton.SendString("S5" + 0 + "\n");
            await singleton.SendString("T ");
            await singleton.SendString("S6" + 0.2.ToString(CultureInfo.InvariantCulture) + "\n");
        }
    }

    public class BLEDevice
    {
        public string DisplayName { get; set; }
    }
}
