/*
 * Drives the calibration hub through the simulated phone: the password gate, the factor table in
 * imperial units, sign toggles and Set, then two-point load and gap calibrations. Each test sets
 * Settings, connects to the simulated tester with its factors, opens the hub and acts on it. It
 * then reads Phone.Tester.Factors and Settings to check that whatever the page showed in kip or
 * inches reached the tester in kN and mm.
 */
using System;
using System.Linq;
using AlviVik.Helpers;
using Syncfusion.SfGauge.XForms;
using Xunit;

namespace AlviVik.Tests
{
    public class CalibrationTests : JobTest
    {
        /// <summary>
        /// Reads the circular gauge's first header on the UI thread; the page names the sensor
        /// being calibrated there, and a swipe on the gauge changes it.
        /// </summary>
        string Header() => Phone.Ui(() => Phone.Find<SfCircularGauge>("circulargauge").Headers[0].Text);

        [Fact]
        public void CalibrationHubNeedsPasswordShowsImperialFactorsAndSetSendsMetric()
        {
            // Imperial display, which is why the table headers below read kip and in.
            Settings.Units = true;
            // A nonzero L3 that the page never edits; the assertion on L3 after Set checks that an
            // untouched term survives the round trip.
            Connect(f => f["L3"] = 0.0004); // a small cubic term
            Assert.Contains("prompt \"Enter Password\": Password [Ok] [Cancel]", Phone.Tap("CalibrationButton"));
            Assert.Contains("alert \"Error\": Wrong Password [Ok]", Phone.Answer("guess"));
            Phone.Answer("Ok");
            OpenCalibration();
            Assert.IsType<CalibrationHub>(Phone.Top);
            Assert.Contains("factorTable: table: Load Polynomial Coefficients [kip] | Gap Polynomial Coefficients [in]", Phone.Show());
            // Worked example: the tester's L1 of 10 kN per volt is shown as 10 / 4.44822162 =
            // 2.248089429 kip.
            Assert.Equal("2.248089429", Text("loadLin"));  // 10 kN / 4.44822162
            Assert.Equal("0.393700787", Text("dispLin")); // 10 mm / 25.4

            Phone.Type("loadConst", "1");
            // The toggle flips the sign of the entry's number, so 1 becomes -1, and that is sent
            // as -4.44822162 kN for L0.
            Phone.Tap("pmConstLoad");
            Assert.Equal("-1", Text("loadConst"));
            Phone.Tap("pmLinDisp");
            Assert.Equal("-0.393700787", Text("dispLin"));
            // An emptied entry must not make its sign toggle throw.
            Phone.Type("loadQuad", "");
            Assert.DoesNotContain("exception", Phone.Tap("pmQuadLoad"));
            // 0.5 in is converted on Set to 0.5 * 25.4 = 12.7 mm, which is both sent as D0 and
            // kept in Settings.dispConst.
            Phone.Type("dispConst", "0.5");
            Assert.Contains("loading: Sending Factors...", Phone.Tap("SetProjButton"));
            Assert.IsType<MainScreen>(Phone.Top);
            var f = Phone.Tester.Factors;
            Assert.Equal(-4.44822162, f["L0"], 6);
            Assert.Equal(10, f["L1"], 6); // what Set reads back keeps every digit shown
            Assert.Equal(0.0004, f["L3"], 8);
            Assert.Equal(12.7, f["D0"], 6);
            // The toggled -0.393700787 in per volt goes back as -10 mm per volt.
            Assert.Equal(-10, f["D1"], 6);
            Assert.Equal(12.7, Settings.dispConst, 6);

            // With the device gone, the calibration button alerts at once instead of asking for
            // the password.
            Phone.Device(false);
            Assert.Contains("alert \"Error\": No LORVOFEN-2W detected, please check connection status and try again [Ok]", Phone.Tap("CalibrationButton"));
        }

        [Fact]
        public void TwoStepLoadCalibrationSavesAndSendsLineThroughTwoPoints()
        {
            Connect();
            OpenCalibration();
            Phone.Tap("CalLoadButton");
            Assert.Equal("Load [kN]", Header());
            // An empty entry and then a lone minus sign are both refused before any point is
            // taken.
            Assert.Contains("alert \"Error\": Measurement cannot be empty [Ok]", Phone.Tap("nextCal"));
            Phone.Answer("Ok");
            Phone.Type("calEntry", "-");
            Assert.Contains("alert \"Error\": Measurement must be a number [Ok]", Phone.Tap("nextCal"));
            Phone.Answer("Ok");
            Assert.DoesNotContain("exception", Phone.Tap("pmCal")); // on the emptied entry

            // 16384 counts read as 1.250 V on the calibration page.
            Phone.Sensor(load: 16384);
            Assert.Equal("1.250", Text("currentVol"));
            Phone.Type("calEntry", "5");
            Phone.Tap("nextCal");
            Assert.Equal(("Second Point", "Save"), (Text("pointToCal"), Text("nextCal")));
            // Reset drops the first point and returns the page to its first step.
            Phone.Tap("ResetButton");
            Assert.Equal(("First Point", "Next"), (Text("pointToCal"), Text("nextCal")));

            // This first point is 10 kN at 1.25 V.
            Phone.Type("calEntry", "10");
            Phone.Tap("nextCal");
            Phone.Sensor(load: 32768);
            Phone.Type("calEntry", "30");
            // Worked example: 10 kN at 1.25 V and 30 kN at 2.5 V give a slope of 20 / 1.25 = 16
            // and an intercept of 10 - 16 * 1.25 = -10; the message shows the slope first.
            Assert.Contains("alert \"Calibration Complete\": The calibration factor is: 16.000 + -10.000, do you wish to save it? [Yes] [No]",
                Phone.Tap("nextCal"));
            Assert.Contains("loading: Sending Factors...", Phone.Answer("Yes"));
            var f = Phone.Tester.Factors;
            // The line through two points sends zero quadratic and cubic terms and replaces the
            // tester's L1 of 10.
            Assert.Equal(new[] { -10.0, 16, 0, 0 }, new[] { f["L0"], f["L1"], f["L2"], f["L3"] });
            Assert.Equal((-10.0, 16.0), (Settings.loadConst, Settings.loadLin));

            // Swiping the gauge moves calibration to the gap sensor, where 8192 counts read as
            // 0.625 V.
            Phone.Swipe("circulargauge", -200);
            Assert.Equal("Gap [mm]", Header());
            Phone.Sensor(gap: 8192);
            Assert.Equal("0.625", Text("currentVol"));
        }

        [Fact]
        public void TwoStepGapCalibrationInInchesStoresAndSendsTheLineInMm()
        {
            Settings.Units = true;
            // The crosshead position is set before the calibration, and the line it reports
            // depends on it.
            Settings.CrossheadPosition = 1;
            Connect();
            OpenCalibration();
            Phone.Tap("CalDispButton");
            Phone.Sensor(gap: 16384);
            Phone.Type("calEntry", "1.375");
            Phone.Tap("nextCal");
            Phone.Sensor(gap: 32768);
            Phone.Type("calEntry", "2");
            // Worked example: 1.375 in at 1.25 V and 2 in at 2.5 V give 0.5 in per volt and an
            // intercept of 0.75 in. The reported -0.250 is one inch lower, the same inch per
            // crosshead step that the crosshead test shows.
            Assert.Contains("The calibration factor is: 0.500 + -0.250 at the bottom crosshead position", Phone.Tap("nextCal"));
            Phone.Answer("Yes");
            var f = Phone.Tester.Factors;
            // The inch line is sent and stored in mm: 0.5 * 25.4 = 12.7 and -0.25 * 25.4 = -6.35,
            // rounded to 6 places.
            Assert.Equal(new[] { -6.35, 12.7, -6.35, 12.7 }, new[] { f["D0"], f["D1"], Settings.dispConst, Settings.dispLin }.Select(v => Math.Round(v, 6)));
        }
    }
}
