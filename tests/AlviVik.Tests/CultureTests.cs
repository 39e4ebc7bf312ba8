/*
 * Runs calibration, zeroing, settings and a test with the phone set to de-DE, so that numbers
 * parsed and written with the phone's culture would show up as wrong factors or broken lines. The
 * default thread culture is switched as well as the current one, so threads started later also see
 * the comma; both are restored in finally.
 */
using System.Globalization;
using System.Linq;
using Xunit;

namespace AlviVik.Tests
{
    /// <summary>A phone whose culture writes a decimal comma: the tester still reads and writes decimal points.</summary>
    public class CultureTests : ProjectFlowTest
    {
        [Fact]
        public void FactorsAreReadAndSentWithAPointAndTimesReadWithTheComma()
        {
            var culture = CultureInfo.CurrentCulture;
            // The default thread culture is set too, so that work done on other threads also uses
            // the comma.
            CultureInfo.DefaultThreadCurrentCulture = CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                StartConnected();
                Assert.Equal(-12.3875, AlviVik.Helpers.Settings.PWaveConst); // the tester's line O0-12.3875
                // Zeroing at 16384 counts (1.25 V, 12.5 kN with L1 = 10) sends L0 = -12.5 with a
                // point, not "-12,5".
                Read(load: 16384);
                Phone.Tap("ZeroButton");
                Phone.Answer("Ok");
                var f = Phone.Tester.Factors;
                Assert.Equal(-12.5, f["L0"]);

                OpenCalibration();
                // The entry is typed with the phone's decimal comma and is still sent to the
                // tester as 0.5.
                Phone.Type("dispConst", "0,5");
                Phone.Tap("SetProjButton");
                Assert.Equal((-12.5, 0.5), (f["L0"], f["D0"]));

                OpenCalibration();
                Phone.Tap("CalLoadButton");
                Phone.Type("calEntry", "5");
                Phone.Tap("nextCal");
                Phone.Sensor(load: 32768);
                // Worked example: 5 kN at 1.25 V, from the earlier 16384 reading, and 30.5 kN at
                // 2.5 V give a slope of 25.5 / 1.25 = 20.4 and an intercept of 5 - 25.5 = -20.5.
                Phone.Type("calEntry", "30,5");
                Phone.Tap("nextCal");
                Phone.Answer("Yes");
                Assert.Equal(-20.5, f["L0"], 9);
                Assert.Equal(20.4, f["L1"], 9);
                Phone.Back();
                Phone.Back();
                Phone.Wait(2.5); // past the Main screen's auto reset: its Q and P must not split the ULT lines

                Phone.Tap("SettingsButton");
                Phone.Tab(1);
                // Leaving the tab sends the face-to-face value, typed as 7,25, as O2 = 7.25.
                Phone.Type("FaceToFaceEntry", "7,25");
                Phone.Tab(0);
                Assert.Equal(7.25, f["O2"]);
                // Exactly the eleven factor keys exist, so no line was split at a comma into a
                // stray key.
                Assert.Equal(new[] { "D0", "D1", "D2", "D3", "L0", "L1", "L2", "L3", "O0", "O1", "O2" }, f.Keys.OrderBy(k => k));
                Phone.Back();

                NewProject("Komma");
                Specimen("Diametral", "50", "50");
                Read(load: 0);
                Read(load: 32768); // 30.5 kN within about two seconds
                // The load rate comes out as a whole number above 100 only when the time values
                // are read correctly with the comma culture.
                Assert.True(int.Parse(Text("loadRateLbl")) > 100);
            }
            finally
            {
                CultureInfo.DefaultThreadCurrentCulture = null;
                CultureInfo.CurrentCulture = culture;
            }
        }
    }
}
