/*
 * Feeds raw sensor counts through the simulated tester and checks the main screen's labels, gauges
 * and chart. It also checks zeroing, which sends a new constant for the sensor shown, and that
 * factor lines from the tester land in Settings. Each reading is the count converted to volts and
 * passed through the tester's polynomial, for example 2.5 V * 10 = 25.00 kN.
 */
using System.Collections;
using System.Linq;
using System.Text;
using AlviVik.Helpers;
using Plugin.BluetoothLE;
using Syncfusion.SfChart.XForms;
using Syncfusion.SfGauge.XForms;
using Xamarin.Forms;
using Xunit;

namespace AlviVik.Tests
{
    // Raw counts: 8192 = 0.625 V, 16384 = 1.25 V, 32768 = 2.5 V; the tester's factors L1 = D1 = 10.
    public class LiveReadingsTests : JobTest
    {
        /// <summary>
        /// Counts the items bound to the chart's first series on the UI thread.
        /// </summary>
        int ChartPoints() => Phone.Ui(() => ((IEnumerable)Phone.Find<SfChart>("lineChart").Series[0].ItemsSource).Cast<object>().Count());

        [Fact]
        public void MainScreenShowsLoadGapPWavePeakGaugeChartAndResets()
        {
            // With ULT enabled, the P-wave label and its formula appear on the main screen.
            Settings.ULTEnabled = true;
            Connect();
            // The chart is checked between the two rotations, then the screen is turned back.
            Phone.Rotate();
            Phone.Wait(0.3);
            Assert.Equal(0, ChartPoints()); // no load: under the start load
            Read(load: 32768, gap: 8192, ultrasonic: 32768);
            Assert.True(ChartPoints() > 3);
            Assert.Equal("Load vs. Time", Phone.Find<SfChart>("lineChart").Title.Text);
            // Tapping the chart switches its plot from load against time to load against gap.
            Phone.Tap("lineChart");
            Assert.Equal("Load vs. Gap", Phone.Find<SfChart>("lineChart").Title.Text);
            Phone.Rotate();

            // 32768 counts is 2.5 V, so 25.00 kN; 8192 counts is 0.625 V, so 6.25 mm.
            Assert.Equal("25.00", Text("loadLbl"));
            Assert.Equal("6.25", Text("gapLbl"));
            Assert.Equal("25.00", Text("pkLoadLbl"));
            Assert.Equal("P-Wave Vel., m/s", Text("pwaveTitleLbl"));
            Assert.Equal("145", Text("pwaveLbl")); // 1000 * 6.25 mm / (-12.3875 + 24.975 * 2.5 - 6.97)
            Assert.Equal("25.00", Text("digitalGauge"));
            Assert.Equal(50, Phone.Ui(() => Phone.Find<SfLinearGauge>("sensorGauge").Scales[0].Pointers[0].Value), 3);

            // The peak stays at 25.00 when the load falls to 12.50.
            Read(load: 16384);
            Assert.Equal("12.50", Text("loadLbl"));
            Assert.Equal("25.00", Text("pkLoadLbl"));

            Phone.Swipe("sensorGauge", -200);
            Assert.Equal("Gap, mm", Text("meterTitle"));
            Assert.Equal("6.25", Text("digitalGauge"));

            // The reset takes effect after a delay, and the peak then restarts from the current
            // 12.50.
            Phone.Tap("resetBtn");
            Phone.Wait(2.5);
            Assert.Equal("12.50", Text("pkLoadLbl"));

            Read(load: 0); // under the start load: the next rise resets again
            Read(load: 8192);
            // The next rise starts a fresh peak, so 8192 counts gives 6.25 and not the earlier
            // 12.50.
            Assert.Equal("6.25", Text("pkLoadLbl"));
        }

        [Fact]
        public void ZeroSendsNewConstantOfShownSensorAndNeedsConnection()
        {
            Connect();
            Read(load: 16384, gap: 16384);
            Assert.Contains("alert \"Confirmation\": Zero current sensor? [Ok] [Cancel]", Phone.Tap("ZeroButton"));
            // Worked example: 1.25 V * 10 = 12.5 kN, so the new constant L0 = -12.5 makes the load
            // read 0.00.
            Phone.Answer("Ok");
            Assert.Equal(-12.5, Phone.Tester.Factors["L0"]);
            Assert.Equal("0.00", Text("loadLbl"));

            // After the swipe the gauge shows the gap, so Zero sends D0 instead of L0.
            Phone.Swipe("sensorGauge", -200);
            Phone.Tap("ZeroButton");
            Phone.Answer("Ok");
            Assert.Equal(-12.5, Phone.Tester.Factors["D0"]);
            Assert.Equal("0.00", Text("gapLbl"));

            Phone.Device(false);
            // Without a connection, Zero alerts and sends nothing.
            Assert.Contains("alert \"Error\": No connection detected, please connect to a device to get current values. [Ok]", Phone.Tap("ZeroButton"));
        }

        [Fact]
        public void FactorLinesLandInTheirSettingsAndU1RestartsStreaming()
        {
            // Each factor has a distinct value, so a line stored in the wrong setting would fail
            // the comparison.
            double[] sent = { 0.1, 12, 0.25, 0.125, -1, 8, 0.75, 0.0625, -11, 26, 7.5 };
            string[] ids = { "L0", "L1", "L2", "L3", "D0", "D1", "D2", "D3", "O0", "O1", "O2" };
            Connect(f => { for (int i = 0; i < ids.Length; i++) f[ids[i]] = sent[i]; });
            Assert.Equal(sent, new[] { Settings.loadConst, Settings.loadLin, Settings.loadQuad, Settings.loadCubic,
                Settings.dispConst, Settings.dispLin, Settings.dispQuad, Settings.dispCubic,
                Settings.PWaveConst, Settings.PWaveLin, Settings.FaceToFace });

            // The tester stops streaming; the U1 line that ends a factor list asks for Q and P again.
            Phone.Run(() => ConnSingleton.Instance.SendString("S"));
            // Gives the S command time to stop the stream before the new count.
            Phone.Wait(0.3);
            Phone.Sensor(load: 16384);
            Assert.Equal("0.10", Text("loadLbl")); // L0 alone, under the start load
            // The U1 line is fed in as if the tester had sent it.
            Phone.Run(() => ConnSingleton.Instance.Characteristic_ValueUpdated(new CharacteristicGattResult(null, Encoding.ASCII.GetBytes("ZZU1\n"))));
            Phone.Wait(3);
            Assert.Equal("15.73", Text("loadLbl")); // 0.1 + 12 V + 0.25 V^2 + 0.125 V^3 at 1.25 V
        }
    }
}
