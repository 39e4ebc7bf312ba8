using System;
using System.Collections.Generic;
using Xamarin.Forms;

namespace AlviVik.Tests
{
    /// <summary>Steps the job tests share: connecting through first setup, reading what an element shows.</summary>
    public abstract class JobTest : AppTest
    {
        /// <summary>First setup through Scan and a tap, after the test has set the tester's factors; no wait for the toast.</summary>
        protected void Connect(Action<Dictionary<string, double>> factors = null)
        {
            Phone.Start();
            factors?.Invoke(Phone.Tester.Factors);
            Phone.Tap("ScanButton");
            Phone.Tap("deviceListView", 0);
        }

        /// <summary>First-time setup as a user does it, then the wait for the factors and the Main screen.</summary>
        protected void StartConnected()
        {
            Connect();
            Phone.Wait(6);
        }

        /// <summary>Sets the raw counts and waits past an auto reset (S, 0.5 s, R, 0.5 s, Q, P: about 1.5 s, with room for a busy machine).</summary>
        protected void Read(int? load = null, int? gap = null, int? ultrasonic = null)
        {
            Phone.Sensor(load, gap, ultrasonic);
            Phone.Wait(2.5);
        }

        protected string Text(string name)
        {
            var element = Phone.Find<object>(name);
            return Phone.Ui(() => element switch
            {
                Label l => l.Text,
                Button b => b.Text,
                InputView e => e.Text,
                EntryCell c => c.Text,
                TextCell c => c.Text,
                MenuItem m => m.Text,
                _ => throw new ArgumentException(name + " has no text"),
            });
        }

        protected string OpenCalibration()
        {
            Phone.Tap("CalibrationButton");
            return Phone.Answer("<CALIBRATION_PASSWORD>");
        }
    }
}
