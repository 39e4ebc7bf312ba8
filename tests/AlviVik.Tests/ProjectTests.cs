/*
 * ProjectFlowTest wraps the steps a user takes, such as making a project, entering a specimen,
 * loading it to a peak and toggling settings. Each helper returns what the phone showed, so tests
 * can assert on alerts and pages. Stored reads specimens straight from the app's SQLite file under
 * HOME, independent of the pages. ProjectTests uses these steps for project creation and removal,
 * manual and automatic measurement, and test recording. It also covers specimen deletion and
 * renumbering, the data-access classes, the strength formulas per specimen type, and the
 * previous-projects list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xamarin.Forms;
using Xunit;

namespace AlviVik.Tests
{
    /// <summary>Steps a user takes through the projects: a project, its specimens, a test.</summary>
    public abstract class ProjectFlowTest : JobTest
    {
        /// <summary>
        /// The app keeps its database and Projects folder under HOME, so the tests read files from
        /// there.
        /// </summary>
        protected static string Home => Environment.GetEnvironmentVariable("HOME");

        /// <summary>
        /// Every cell of the list must be a TextCell, or the cast throws.
        /// </summary>
        protected List<string> Rows(string list) =>
            Phone.Ui(() => Phone.Find<ListView>(list).TemplatedItems.Select(c => ((TextCell)c).Text).ToList());

        /// <summary>Projects, New Project tab: name it, Done.</summary>
        protected string NewProject(string name)
        {
            Phone.Tap("ProjectButton");
            Phone.Type("nameEntry", name);
            // Returns what the phone showed after Done, so callers can assert on an error alert.
            return Phone.Tap("doneButton");
        }

        /// <summary>On Measurements: pick the type, type the dimensions (D, w1, w2 as labelled), Set.</summary>
        protected string Specimen(string type, string d, string w1, string w2 = null)
        {
            // Tapping the label cycles through the specimen types, so the type must be one the
            // label reaches.
            while (Text("typeLbl") != type + ">")
                Phone.Tap("typeLbl");
            // For Diametral the page labels diamEntry as w1 and w1Entry as D, so the entries are
            // swapped to keep d as D.
            Phone.Type(type == "Diametral" ? "w1Entry" : "diamEntry", d);
            Phone.Type(type == "Diametral" ? "diamEntry" : "w1Entry", w1);
            if (w2 != null)
                Phone.Type("w2Entry", w2);
            return Phone.Tap("setButton");
        }

        /// <summary>Loads the specimen to LOAD counts, unloads it, and the tester reports the peak.</summary>
        protected string Peak(int load)
        {
            // After the load falls to 0, the tester's 'm' event reports the peak, and the test
            // records it on the specimen.
            Read(load: load);
            Phone.Sensor(load: 0);
            return Phone.Event('m');
        }

        /// <summary>
        /// Toggles each named switch on the first settings tab, then returns.
        /// </summary>
        protected void Settings(params string[] switches)
        {
            Phone.Tap("SettingsButton");
            foreach (var s in switches)
                Phone.Toggle(s);
            Phone.Back();
        }

        protected static List<Specimen> Stored(string project)
        {
            using (var db = new SQLite.SQLiteConnection(Path.Combine(Home, "AlviVik.db3")))
                return db.Table<Specimen>().Where(s => s.ProjectName == project).ToList().OrderBy(s => s.SpecNo).ToList();
        }
    }

    public class ProjectTests : ProjectFlowTest
    {
        [Fact]
        public void NewProjectIsSavedAndOpensMeasurementsOnlyWhenConnectedAndNamedAnew()
        {
            StartConnected();
            Phone.Tap("ProjectButton");
            // An empty name is refused before any connection check.
            Assert.Contains("alert \"Error\": Project Name cannot be empty [Ok]", Phone.Tap("doneButton"));
            Phone.Answer();
            Phone.Type("nameEntry", "Quarry");
            // A new name with a connected tester opens Measurements.
            Assert.Contains("page: Measurements (MeasurementsPage)", Phone.Tap("doneButton"));
            Specimen("Diametral", "50", "50");
            Phone.Tap("FinishButton");

            // The name of an existing project is refused, and the page stays on NewProjectPage.
            Assert.Contains("alert \"Error\": Project already exists [Ok]", NewProject("Quarry"));
            Phone.Answer();
            Assert.IsType<NewProjectPage>(Phone.Top);
            Phone.Tab(1);
            Assert.Equal(new[] { "Quarry" }, Rows("projectView"));

            Phone.Tab(0);
            // Once the device is gone, even a new name is refused.
            Phone.Device(false);
            Phone.Type("nameEntry", "Third");
            Assert.Contains("alert \"Error\": No LORVOFEN detected, please check connection status and try again [Ok]", Phone.Tap("doneButton"));
        }

        [Fact]
        public void ANewProjectLeftFromMeasurementsWithoutASpecimenIsRemoved()
        {
            StartConnected();
            NewProject("Quarry");
            // Leaving Measurements with no specimen deletes the project, so the list is empty and
            // the same name is accepted again.
            Phone.Back();
            Phone.Tab(1);
            Assert.Empty(Rows("projectView"));
            Phone.Tab(0);
            Assert.Contains("page: Measurements (MeasurementsPage)", Phone.Tap("doneButton"));
        }

        [Fact]
        public void MeasurementsReadsTheGapPerDimensionAndSetSavesTheSpecimenInMm()
        {
            StartConnected();
            Phone.Tap("SettingsButton");
            // Switching the units switch to imperial shows a notice, which Answer closes; the
            // labels then read [in].
            Phone.Toggle("UnitsSwitch");
            Phone.Answer();
            NewProject("Bench");
            // For Diametral the labels are swapped, matching the entry swap in Specimen.
            Assert.Equal(("Diametral>", "w1[in]", "D[in]"), (Text("typeLbl"), Text("diamTitleLbl"), Text("w1TitleLbl")));
            Phone.Tap("typeLbl");
            Assert.Equal(("Axial>", "D[in]"), (Text("typeLbl"), Text("diamTitleLbl")));
            // The picture also steps the type, so the cycle here is Axial to Irregular to
            // Diametral, then Axial and Irregular again.
            Phone.Tap("typeImg");
            Phone.Tap("typeLbl");
            Assert.Equal("Diametral>", Text("typeLbl"));
            Phone.Tap("typeLbl");
            Phone.Tap("typeLbl");
            Assert.Equal("Irregular>", Text("typeLbl"));

            // 13107 counts is 1.0 V, so 10 mm, shown as 10 / 25.4 = 0.394 in.
            Phone.Sensor(gap: 13107);
            // Read fills the entry, locks it and turns the button into Clear; a second tap empties
            // and unlocks it.
            Phone.Tap("readDiamBut");
            Assert.Equal(("0.394", "Clear", false), Phone.Ui(() => (Phone.Find<Entry>("diamEntry").Text, Phone.Find<Button>("readDiamBut").Text, Phone.Find<Entry>("diamEntry").IsEnabled)));
            Phone.Tap("readDiamBut");
            Assert.Equal(("", "Read", true), Phone.Ui(() => (Phone.Find<Entry>("diamEntry").Text, Phone.Find<Button>("readDiamBut").Text, Phone.Find<Entry>("diamEntry").IsEnabled)));
            Phone.Tap("readDiamBut");
            Phone.Tap("crossheadButton");
            Phone.Tap("doneButton");
            Assert.Equal("0.394", Text("diamEntry")); // the page below the popup keeps its state
            // 26214 counts is 2 V, so 20 mm or 0.787 in, read into w1.
            Phone.Sensor(gap: 26214);
            Phone.Tap("readW1But");
            // An Irregular specimen still lacks w2, so Set refuses the zero dimension.
            Assert.Contains("alert \"Error\": Dimensions cannot be equal to zero; please check that the measurements are correct [Ok]", Phone.Tap("setButton"));
            Phone.Answer();
            // 39322 counts is 3 V, so 30 mm or 1.181 in.
            Phone.Sensor(gap: 39322);
            Phone.Tap("readW2But");

            Assert.Contains("page: Project (ProjectPage)", Phone.Tap("setButton"));
            Assert.Equal(("Irregular", "1 of 1", "0.394", "0.787", "1.181"), (Text("typeLbl"), Text("specimenLbl"), Text("dLbl"), Text("w1Lbl"), Text("w2Lbl")));
            var s = Stored("Bench").Single();
            // The stored mm come from the shown three-decimal inches (0.394 * 25.4), not from the
            // exact 10 mm read.
            Assert.Equal(new[] { 0.394 * 25.4, 0.787 * 25.4, 1.181 * 25.4 }, new[] { s.Diameter, s.Width, s.Width2 });
        }

        [Fact]
        public void AutoModeReadsEachDimensionAtTheReadLoadAndSavesTheSpecimen()
        {
            StartConnected();
            Settings("AutoSwitch");
            NewProject("Auto");
            // Sets the tester's load and gap, keeping the gap unless one is given, and waits long
            // enough for a few frames.
            string Load(int load, int? gap = null)
            {
                Phone.Tester.Load = load;
                Phone.Tester.Gap = gap ?? Phone.Tester.Gap;
                return Phone.Wait(0.6); // a few frames
            }
            Phone.Type("diamEntry", "50");
            Phone.Type("w1Entry", "50");
            Phone.Tap("typeLbl"); // Axial: the entries are emptied and D is next
            // Reaching the read load with zero gap alerts about the missing deformation, and not
            // about zero dimensions.
            var shown = Load(1000);
            Assert.Contains("alert \"Error\": Threshold met with no deformation, please remove load and retry [Ok]", shown);
            Assert.DoesNotContain("Dimensions cannot be equal to zero", shown);
            Phone.Answer();
            // Unloading with the gap now at 10 mm makes the next load read D.
            Load(0, 13107);
            // The first dimension read plays a sound, and w1 stays empty for the next rise.
            Assert.Contains("sound: sweet-alert.wav", Load(1000));
            Assert.Equal(("10.00", ""), Phone.Ui(() => (Phone.Find<Entry>("diamEntry").Text, Phone.Find<Entry>("w1Entry").Text)));
            // With the gap at 20 mm, the next rise reads w1, completes the specimen and opens the
            // Project page.
            Load(0, 26214);
            shown = Load(1000);
            Assert.Contains("page: Project (ProjectPage)", shown);
            Assert.Contains("sound: pleasant-done.wav", shown);
            Assert.Equal(("10.00", "20.00"), (Text("dLbl"), Text("w1Lbl")));
        }

        [Fact]
        public void PeakEventRecordsTheTestOnTheSpecimen()
        {
            StartConnected();
            Phone.Tap("SettingsButton");
            Phone.Tab(1);
            // The ULT switch is on the second settings tab.
            Phone.Toggle("ULTSwitch");
            Phone.Back();
            NewProject("Granite");
            Specimen("Diametral", "50", "50");
            Assert.Equal("Status: Ready to Test", Text("statusLabel"));

            // 26214 counts gives 20 kN and 10 mm. P-wave: 1000 * 10 / (-12.3875 + 24.975 * 2.5 -
            // 6.97) = 232.
            Read(load: 26214, gap: 13107, ultrasonic: 32768);
            Assert.Equal("Status: Testing", Text("statusLabel"));
            Assert.Equal(("20.00", "232"), (Text("pkLoadLbl"), Text("pwaveLbl")));
            Phone.Sensor(load: 0);
            // The rate label is read before the peak event, to compare it with the stored average
            // rate.
            var rate = Text("loadRateLbl");
            Phone.Event('m');
            // Worked example: Is = 1000 * 20 / 50^2 = 8, and a De of 50 mm makes Is50 equal to Is.
            Assert.Equal(("20.0", "8.00", "192"), (Text("avgPkLoadLbl"), Text("avgIs50Lbl"), Text("avgQuLbl")));
            var s = Stored("Granite").Single();
            Assert.Equal((20.0, 8.0, 8.0, 192.0, 232.0), (s.PkLoad, s.Is, s.Is50, s.Qu, s.PVelocity));
            Assert.NotEqual("0", rate);
            Assert.Equal(rate, s.AvgLoadRate.ToString("F0"));

            // During the test, Back is refused with an alert, and the page stays.
            Assert.Contains("alert \"Attention\": To exit this screen please press the \"Home\" button [Ok]", Phone.Back());
            Phone.Answer();
            Assert.IsType<ProjectPage>(Phone.Top);
            Phone.Tap("FinishButton");
            Assert.IsType<MainScreen>(Phone.Top);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void EndEventInAutoModeStartsTheNextSpecimen(bool variableSpecimen)
        {
            StartConnected();
            Settings(variableSpecimen ? new[] { "AutoSwitch", "VarSpecSwitch" } : new[] { "AutoSwitch" });
            NewProject("Sandstone");
            Specimen("Axial", "40", "60");
            // In auto mode the 'e' event moves on to a next specimen.
            var shown = Phone.Event('e');
            if (variableSpecimen)
            {
                // With variable specimens, the next specimen needs new dimensions, so Measurements
                // opens.
                Assert.Contains("page: Measurements (MeasurementsPage)", shown);
                return;
            }
            // Otherwise the next specimen copies the type and dimensions of the last one and
            // becomes specimen 2.
            Assert.Equal(("Status: Ready to test", "2 of 2", "Axial", "40.00", "60.00"), (Text("statusLabel"), Text("specimenLbl"), Text("typeLbl"), Text("dLbl"), Text("w1Lbl")));
            Assert.Equal(new[] { 1, 2 }, Stored("Sandstone").Select(s => s.SpecNo));
        }

        [Fact]
        public void DeletingAMiddleSpecimenRenumbersTheLaterOnes()
        {
            StartConnected();
            NewProject("Core");
            Specimen("Diametral", "41", "41");
            Phone.Tap("AddButton");
            Specimen("Diametral", "42", "42");
            Phone.Tap("AddButton");
            Specimen("Diametral", "43", "43");
            Phone.Tap("FinishButton");
            Phone.Tap("ProjectButton");
            Phone.Tab(1);
            // Opening a saved project shows it paused at its first specimen.
            Phone.Tap("projectView", 0);
            Assert.Equal(("Status: Test Paused", "1 of 3"), (Text("statusLabel"), Text("specimenLbl")));
            // A 600-point swipe goes to the last specimen, the opposite swipe to the first, and
            // 150 points moves one specimen.
            Phone.Swipe("relLay", -600);
            Assert.Equal(("3 of 3", "43.00"), (Text("specimenLbl"), Text("dLbl")));
            Phone.Swipe("relLay", 600);
            Assert.Equal(("1 of 3", "41.00"), (Text("specimenLbl"), Text("dLbl")));
            Phone.Swipe("relLay", -150);
            Assert.Equal(("2 of 3", "42.00"), (Text("specimenLbl"), Text("dLbl")));

            Assert.Contains("alert \"Warning\": Specimen 2 will be deleted, continue? [Yes] [No]", Phone.Tap("DeleteButton"));
            // Deleting specimen 2 renumbers specimen 3 as 2, both on the page and in the database.
            Phone.Answer("Yes");
            Assert.Equal(("2 of 2", "43.00"), (Text("specimenLbl"), Text("dLbl")));
            Phone.Swipe("relLay", 150);
            Assert.Equal(("1 of 2", "41.00"), (Text("specimenLbl"), Text("dLbl")));
            Assert.Equal(new[] { (1, 41.0), (2, 43.0) }, Stored("Core").Select(s => (s.SpecNo, s.Diameter)));

            Phone.Tap("DeleteButton");
            Phone.Answer("Yes");
            Phone.Tap("DeleteButton");
            // Deleting the last remaining specimen must not throw.
            Assert.DoesNotContain("exception", Phone.Answer("Yes")); // the last one
            Assert.Empty(Stored("Core"));
            // With no specimens left, Add opens Measurements.
            Assert.Contains("page: Measurements (MeasurementsPage)", Phone.Tap("AddButton"));
        }

        [Fact]
        public void DataAccessInsertsNewRowsOnceAndUpdatesStoredOnes()
        {
            Phone.Start();
            // The data-access classes are used on the UI thread, as the pages use them.
            var (updated, description) = Phone.Ui(() =>
            {
                var specimens = new SpecimensDataAccess();
                var projects = new ProjectsDataAccess();
                projects.AddNewProject("Kept", "first", "J-1", "B-1", "Pit", "Up", "2%");
                projects.SaveAllProjects();
                var kept = projects.GetProject("Kept");
                kept.Description = "edited";
                // A project fetched after SaveAllProjects can be updated in place, and the stored
                // description changes.
                var done = projects.UpdateProject(kept);

                specimens.AddNewSpecimen(2, 50, 40, 0, 0, 0, 0, 0, "Axial", 0, 0, "Kept");
                specimens.SaveAllSpecimens();
                // A second save must not insert the same new specimen again.
                specimens.SaveAllSpecimens();
                return (done, projects.GetProject("Kept").Description);
            });
            Assert.Equal((true, "edited"), (updated, description));
            Assert.Equal(new[] { 2 }, Stored("Kept").Select(s => s.SpecNo));
        }

        [Fact]
        public void StrengthFollowsEachSpecimenTypesEquivalentDiameterAndTheQuPolynomial()
        {
            StartConnected();
            Phone.Tap("SettingsButton");
            // The qu polynomial coefficients are typed into Settings, and the strength values
            // below use them.
            Phone.Type("entryConst", "2");
            Phone.Type("entryLin", "20");
            Phone.Type("entryQuad", "0.5");
            Phone.Type("entryCub", "0.01");
            Phone.Back();
            NewProject("Types");
            Specimen("Diametral", "25", "30");
            // 26214 counts is 2 V, a 20 kN peak for each specimen.
            Peak(26214);
            Phone.Tap("AddButton");
            Specimen("Axial", "40", "60");
            Peak(26214);
            Phone.Tap("AddButton");
            Specimen("Irregular", "30", "40", "60");
            Peak(26214);

            // P = 20 kN; De^2: D^2 = 625, 4*W*D/pi = 9600/pi, 4*((W1+W2)/2)*D/pi = 6000/pi (mm^2);
            // Is = 1000 P / De^2, Is50 = (De/50)^0.45 Is, qu = 2 + 20 Is50 + 0.5 Is50^2 + 0.01 Is50^3 (MPa)
            var expected = new[]
            {
                (32.0, 23.425371135130007, 873.4276877112948),
                (6.544984694978736, 6.847380148868182, 165.60141519027275),
                (10.471975511965976, 9.85637970944488, 257.27700221771573),
            };
            // Worked example for the diametral specimen: Is = 20000 / 625 = 32, and Is50 = (25 /
            // 50)^0.45 * 32 = 23.43.
            var stored = Stored("Types");
            Assert.Equal(3, stored.Count);
            for (int i = 0; i < 3; i++)
            {
                Assert.Equal(20.0, stored[i].PkLoad);
                Assert.Equal(expected[i].Item1, stored[i].Is, 9);
                Assert.Equal(expected[i].Item2, stored[i].Is50, 9);
                Assert.Equal(expected[i].Item3, stored[i].Qu, 9);
            }
        }

        [Fact]
        public void PreviousProjectsListsOpensPausedAndDeletesTheProjectWithItsFile()
        {
            StartConnected();
            NewProject("Alpha");
            Specimen("Axial", "40", "60");
            Phone.Tap("MailButton");
            // Mailing writes the serial-named CSV under HOME/Projects, and deleting the project
            // later removes it.
            Phone.Answer("E-Mail");
            var csv = Path.Combine(Home, "Projects", "LORVOFEN-0001.csv");
            Assert.True(File.Exists(csv));
            Phone.Tap("FinishButton");
            Phone.Tap("ProjectButton");
            Phone.Tab(1);
            Assert.Equal(new[] { "Alpha" }, Rows("projectView"));
            Phone.Tap("projectView", 0);
            // A reopened project is shown paused at its first specimen.
            Assert.Equal(("Project: Alpha", "Status: Test Paused", "1 of 1", "Axial"), (Text("projectLabel"), Text("statusLabel"), Text("specimenLbl"), Text("typeLbl")));

            Phone.Tap("FinishButton");
            Phone.Tap("ProjectButton");
            Phone.Tab(1);
            // The list's context-menu Delete removes the project row, its CSV file and its
            // specimens.
            Phone.Menu("projectView", 0, "Delete");
            Assert.Empty(Rows("projectView"));
            Assert.False(File.Exists(csv));
            Assert.Empty(Stored("Alpha"));
        }
    }
}
