/*
 * Covers the Rg popups. The crosshead popup steps its picture through the hole positions and
 * shifts the gap by an inch per step, the page under it keeps following the tester, and the login
 * prompt opens calibration only with the right password. It also checks that the password is not
 * held in the assembly as a plain UTF-16 string.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Rg.Plugins.Popup.Extensions;
using Xamarin.Forms;
using Xunit;

namespace AlviVik.Tests
{
    public class PopupTests : JobTest
    {
        /// <summary>
        /// Reads the file name of the crosshead picture on the UI thread.
        /// </summary>
        string Picture() => Phone.Ui(() => ((FileImageSource)Phone.Find<Image>("crossImage").Source).File);

        [Fact]
        public void CrossheadTapsStepThePositionAndTheGapAddsAnInchEach()
        {
            StartConnected();
            // 13107 counts is about 1.0 V, so 10 mm at the bottom hole.
            Phone.Sensor(gap: 13107);
            Assert.Equal("10.00", Phone.Find<Label>("gapLbl").Text);
            Phone.Tap("SettingsButton");
            Phone.Tap("crossheadButton");
            Assert.Equal("bottomhole.PNG", Picture());
            // Each tap steps the picture once, from bottom to fifth and up to top, then wraps back
            // to bottom and on to fifth.
            foreach (var hole in new[] { "fifthhole", "fourthhole", "thirdhole", "secondhole", "tophole", "bottomhole", "fifthhole" })
            {
                Phone.Tap("crossImage");
                Assert.Equal(hole + ".PNG", Picture());
            }
            // Back closes only the popup and leaves CrossheadPage on top.
            Phone.Back();
            Assert.IsType<CrossheadPage>(Phone.Top);
            Phone.Tap("doneButton");
            Assert.IsType<SettingsPage>(Phone.Top);
            Phone.Back();
            Phone.Wait(0.5);
            // Worked example: the fifth hole adds one inch, 10 + 25.4 = 35.40 mm.
            Assert.Equal("35.40", Phone.Find<Label>("gapLbl").Text);
        }

        [Fact]
        public void ThePageBelowTheCrossheadPopupKeepsFollowingTheTester()
        {
            Connect();
            OpenCalibration();
            Phone.Tap("CalDispButton");
            Phone.Tap("crossheadButton");
            Phone.Tap("crossImage");
            Phone.Tap("doneButton");
            // After the popup closes, the calibration page below still updates its voltage.
            Phone.Sensor(gap: 8192);
            Assert.Equal("0.625", Text("currentVol"));
            Phone.Sensor(gap: 16384);
            Assert.Equal("1.250", Text("currentVol"));
        }

        [Fact]
        public void LoginPromptOpensCalibrationOnlyWithThePassword()
        {
            Phone.Start();
            // The prompt is pushed straight onto the first-connection screen, without the usual
            // route.
            Phone.Run(() => Application.Current.MainPage.Navigation.PushPopupAsync(new LoginPrompt()));
            Phone.Type("passEntry", "wrong");
            Assert.Contains("alert \"Error\": Wrong Password [Ok]", Phone.Tap("acceptButton"));
            Phone.Answer();
            // A wrong password clears the entry and leaves the prompt open.
            Assert.Equal("", Phone.Find<Entry>("passEntry").Text);
            Assert.IsType<LoginPrompt>(Phone.Top);

            Phone.Tap("cancelButton");
            Assert.IsType<FirstConnectionScreen>(Phone.Top);

            Phone.Run(() => Application.Current.MainPage.Navigation.PushPopupAsync(new LoginPrompt()));
            Phone.Type("passEntry", "evnotra");
            Phone.Tap("acceptButton");
            Assert.IsType<CalibrationHub>(Phone.Top);
            // The right password goes straight to the hub, with no dialog left open.
            Assert.Null(Phone.Dialog);

            // Nor does the app hold it as a string of its own: a user string is its length, 2n + 1, then UTF-16.
            var literal = new byte[] { 15 }.Concat(Encoding.Unicode.GetBytes("evnotra")).ToArray();
            // IndexOf gives -1 when the byte sequence occurs nowhere in the app's assembly file.
            Assert.Equal(-1, File.ReadAllBytes(typeof(LoginPrompt).Assembly.Location).AsSpan().IndexOf(literal));
        }
    }
}
