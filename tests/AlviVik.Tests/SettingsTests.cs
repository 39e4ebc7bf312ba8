/*
 * Drives the settings screen through a simulated phone and checks that each entry and switch lands
 * in Settings. Values are stored in kN and MPa and are only displayed in kip and ksi, so values
 * typed in imperial units are converted on the way in. The second test checks that the ULT entries
 * reach the tester's O factors.
 */
using AlviVik.Helpers;
using Xamarin.Forms;
using Xunit;

namespace AlviVik.Tests
{
    public class SettingsTests : JobTest
    {
        [Fact]
        public void SettingsStoreEntriesAndSwitchesAndUnitsChangeMainLabels()
        {
            Settings.SerialNumber = "LORVOFEN-0001";
            Phone.Start();
            Phone.Tap("SettingsButton");
            Assert.Equal("LORVOFEN-0001", Text("SerialLbl"));
            Phone.Type("EmailEntry", "lab@example.org");
            Phone.Toggle("AutoSwitch");
            Phone.Toggle("VarSpecSwitch");
            Phone.Type("ReadLoadEntry", "0.5");
            Phone.Type("entryLin", "20");
            // Each control writes straight to Settings. The coefficient entry stays in MPa here
            // because Units is still off.
            Assert.Equal(("lab@example.org", true, true, 0.5, 20.0), (Settings.Email, Settings.AutoMode, Settings.VarSpec, Settings.ReadLoad, Settings.quLin));

            // Toggling Units does not switch in place. It raises an alert and, once that is
            // answered, returns to the main screen, whose titles are rebuilt.
            Assert.Contains("alert \"Unit System Changed\": You will be returned to the main screen for changes to take effect. [Ok]", Phone.Toggle("UnitsSwitch"));
            Phone.Answer("Ok");
            Assert.True(Settings.Units);
            Assert.IsType<MainScreen>(Phone.Top);
            Assert.Equal(("Load, kip", "Gap, in", "Peak Load, kip"), (Text("loadTitleLbl"), Text("gapTitleLbl"), Text("pkLoadTitleLbl")));

            Phone.Tap("SettingsButton");
            var readLoad = Phone.Find<EntryCell>("ReadLoadEntry");
            // The stored 0.5 kN read load is shown converted: 0.5 / 4.4482 = 0.112, rounded to two
            // places.
            Assert.Equal(("Read Load, kip", "0.11"), Phone.Ui(() => (readLoad.Label, readLoad.Text))); // 0.5 kN
            Phone.Type("StartLoadEntry", "1");
            // Typed imperial values are converted back before they are stored, so 1 kip becomes
            // 4.448 kN.
            Assert.Equal(4.44822162, Settings.StartLoad, 6);
            Assert.Contains("qu Polynomial Coefficients [ksi]", Phone.Show());
            // The stored 20 MPa coefficient shows as 20 / 6.895 = 2.90 ksi.
            Assert.Equal("2.90", Text("entryLin")); // 20 MPa
            Phone.Type("entryLin", "2");
            Assert.Equal(2 * 6.89475908, Settings.quLin, 6);
            // The plus-minus button negates both the shown entry and the stored value.
            Phone.Tap("pmLin");
            Assert.Equal("-2.00", Text("entryLin"));
            Assert.Equal(-2 * 6.89475908, Settings.quLin, 6);
        }

        [Fact]
        public void UltSettingsAreStoredAndSentToTesterOnLeaving()
        {
            Connect();
            Phone.Tap("SettingsButton");
            Phone.Tab(1);
            Phone.Toggle("ULTSwitch");
            Phone.Type("ULTConstEntry", "-11.5");
            Phone.Tap("pmULTConst");
            // An empty entry followed by the sign button must not throw.
            Phone.Type("ULTLinEntry", "");
            Assert.DoesNotContain("exception", Phone.Tap("pmULTLin"));
            Phone.Type("ULTLinEntry", "25.5");
            Phone.Type("FaceToFaceEntry", "7.25");
            Phone.Type("ULTThreshEntry", "2");
            Assert.Equal((true, 2.0), (Settings.ULTEnabled, Settings.ULTThresh));
            Assert.Equal(24.975, Phone.Tester.Factors["O1"]);

            // Left by the tab: going straight back to Main sends its Q and P at the same time as these lines, and the
            // two can interleave at the tester (SendString does not queue them).
            Phone.Tab(0);
            var f = Phone.Tester.Factors;
            Assert.Equal(new[] { 11.5, 25.5, 7.25 }, new[] { f["O0"], f["O1"], f["O2"] });
            Phone.Back();
            Assert.Equal("P-Wave Vel., m/s", Text("pwaveTitleLbl")); // shown on Main now
        }
    }
}
