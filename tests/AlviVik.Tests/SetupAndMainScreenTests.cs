/*
 * Walks the app from start through connection. It covers the first-time setup screen with its scan
 * list, help and error alerts, the main screen's scan action sheet and disconnect prompt, and
 * zeroing that survives a restart. Which screen opens depends on whether Settings holds a serial
 * number. A successful connect stores that serial and loads the factors from the tester.
 */
using AlviVik.Helpers;
using Plugin.BluetoothLE;
using Xunit;

namespace AlviVik.Tests
{
    public class SetupAndMainScreenTests : JobTest
    {
        [Fact]
        public void StartOpensFirstSetupWithoutSerialAndMainScreenWithOne()
        {
            // Start routes on the stored serial: an empty one opens first-time setup, and any
            // other value opens the main screen.
            Assert.Contains("page: First Time Setup (FirstConnectionScreen)", Phone.Start());
            Settings.SerialNumber = "LORVOFEN-0001";
            Assert.Contains("page: LORVOFEN (MainScreen)", Phone.Start());
        }

        [Fact]
        public void FirstSetupListsTesterAndTapConnectsStoresSerialLoadsFactors()
        {
            Phone.Start();
            // Scanning shows a loading message and then lists each advertising tester by name.
            Assert.Contains("loading: Scanning...", Phone.Tap("ScanButton"));
            Assert.Contains("deviceListView: list\n  0: LORVOFEN-0001", Phone.Show());
            // Tapping a listed tester connects, stores its serial and reads the factors back, so
            // Settings takes the tester's values.
            var shown = Phone.Tap("deviceListView", 0);
            Assert.Contains("page: LORVOFEN (MainScreen)", shown);
            Assert.Contains("loading: Loading Factors...", shown);
            Assert.Equal("LORVOFEN-0001", Settings.SerialNumber);
            Assert.Equal(10, Settings.loadLin); // the tester's factor, not the app's 19.99
            Phone.Wait(6); // the factor wait (3 s), the toast, 1.5 s, then the serial shows
            Assert.Contains("toast: Connected to LORVOFEN-0001", Phone.Log);
            Assert.Equal("LORVOFEN-0001", Text("dcSerial"));
        }

        [Fact]
        public void FirstSetupHelpLinksSupportAndScanWarnsOrFindsNone()
        {
            Phone.Start();
            Assert.Contains("alert \"Help\": A LORVOFEN device must be connected before proceeding", Phone.Tap("HelpButton"));
            Assert.Contains("uri opened: http://www.evnotra.example/?s=support&p=contact", Phone.Answer("EVNOTRA Support"));

            // With Bluetooth off, the scan stops at a warning before any search.
            Phone.Bluetooth(false);
            Assert.Contains("alert \"Warning\": Bluetooth adapter is not responding, please go to settings make sure it is online [Go To Settings] [Cancel]",
                Phone.Tap("ScanButton"));
            Phone.Answer("Cancel");

            Phone.Bluetooth(true);
            // With no device in range, the scan ends in an error that offers support.
            Phone.Device(false);
            Assert.Contains("alert \"Error\": No LORVOFEN Devices found within range, please contact EVNOTRA if the problem persists [EVNOTRA Support] [Ok]",
                Phone.Tap("ScanButton"));
            Phone.Answer("Ok");

            Phone.Device(true);
            Phone.Tap("ScanButton");
            Phone.Device(false); // gone before the tap
            Assert.Contains("alert \"Error\": Could not connect to LORVOFEN-0001, please make sure it is turned on and in range [Ok]",
                Phone.Tap("deviceListView", 0));
            // A failed connect clears the loading message, leaves the serial empty and stays on
            // the setup screen.
            Assert.Null(Phone.Presenter.Loading);
            Phone.Answer();
            Assert.Equal("", Settings.SerialNumber);
            Assert.IsType<FirstConnectionScreen>(Phone.Top);
        }

        [Fact]
        public void MainScreenSerialTapDisconnectsAndScanSheetConnectsAndOffersOnlyDisconnectWhenConnected()
        {
            StartConnected();
            // Tapping the serial label asks before disconnecting, and Ok clears the label.
            Assert.Contains("alert \"LORVOFEN-0001\": Disconnect from device? [Ok] [Cancel]", Phone.Tap("dcSerial"));
            Phone.Answer("Ok");
            Assert.Equal("", Text("dcSerial"));

            Phone.Tap("ScanButton");
            // On the main screen, scanning offers an action sheet of device names plus Cancel
            // instead of a list.
            Assert.Equal("Please Choose a LORVOFEN Device", Phone.Dialog.Title);
            Assert.Equal(new[] { "LORVOFEN-0001", "Cancel" }, Phone.Dialog.Buttons);
            Phone.Device(false); // gone before the choice
            Assert.Contains("alert \"Error\": Could not connect to LORVOFEN-0001", Phone.Answer("LORVOFEN-0001"));
            // As on setup, a failed connect must not leave the loading message up.
            Assert.Null(Phone.Presenter.Loading);
            Phone.Answer();
            Phone.Device(true);
            Phone.Tap("ScanButton");
            Assert.Contains("loading: Connecting...", Phone.Answer("LORVOFEN-0001"));
            Assert.Equal(ConnectionStatus.Connected, Phone.Tester.Status);

            Phone.Tap("ScanButton"); // a connected tester does not advertise
            // Once connected, the sheet offers only Disconnect, which drops the connection.
            Assert.Equal("action sheet \"Please Choose a LORVOFEN Device\" [Disconnect] [Cancel]", Phone.Dialog.ToString());
            Phone.Answer("Disconnect");
            Assert.Equal(ConnectionStatus.Disconnected, Phone.Tester.Status);
        }

        [Fact]
        public void TheTesterKeepsItsFactorsWhenTheAppStartsAgain()
        {
            StartConnected();
            Read(load: 16384);
            // Zeroing at this reading, confirmed with Ok, makes it the load zero.
            Phone.Tap("ZeroButton");
            Phone.Answer("Ok");

            // Restarting the app and reconnecting reads the factors back from the tester, so the
            // same raw load still shows zero. The zero is held by the tester, not by the app.
            Phone.Start();
            Phone.Tap("ScanButton");
            Phone.Answer("LORVOFEN-0001");
            Phone.Wait(6); // the factors read back from the tester
            Read(load: 16384);
            Assert.Equal("0.00", Text("loadLbl"));
        }
    }
}
