/*
 * Imports semicolon CSV files by opening them as the app's start file, and exports projects by
 * mail or to external storage. ImportFile builds a file in the layout the import reads, and Stored
 * and Row read the saved specimens back from the SQLite database under HOME. The tests check the
 * stored values for SI and imperial files, with and without ULT columns. They also check that
 * duplicate or malformed files are refused, and that export writes the same UTF-16 file whether it
 * is mailed or saved.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Xamarin.Forms;
using Xunit;

namespace AlviVik.Tests
{
    public class ImportExportTests : ProjectFlowTest
    {
        /// <summary>A file in the import's layout: header values in field 1 of lines 1-11, line 13 (4+ fields: ULT), specimens from line 16; no trailing newline.</summary>
        static string ImportFile(string name, string units, bool ult, params string[] specimens)
        {
            // With ult, the averages header has five fields and the import marks the project as
            // ULT-enabled; without it, three.
            var lines = new List<string>
            {
                "Project Report", "Project Name;" + name, "Serial Number;LORVOFEN-0001", "Project Created;2024-05-01 10:30",
                "CSV Created;2024-05-02 08:00", "Job Number;J-17", "Unit System;" + units, "Location;North pit", "Boring Number;B-4",
                "Description;Basalt cores", "Orientation;Vertical", "Water Content;3%", "Average Results",
                ult ? "Peak Load;Is;Is50;qu;P-Wave Velocity" : "Peak Load;Is;Is50", "0;0;0", "Specimen #;Type;D;W;W2;Peak Load;Is;Is50;Qu;...",
            };
            lines.AddRange(specimens);
            var path = Path.Combine(Home, name + ".csv");
            // Joined with \n and no final newline; one test appends one, so both endings are
            // covered.
            File.WriteAllText(path, string.Join("\n", lines));
            return path;
        }

        /// <summary>
        /// Flattens a specimen in the order of the file's specimen columns, so rows can be compared
        /// as tuples.
        /// </summary>
        static (int, string, double, double, double, double, double, double, double, double, double) Row(Specimen s) =>
            (s.SpecNo, s.Type, s.Diameter, s.Width, s.Width2, s.PkLoad, s.Is, s.Is50, s.Qu, s.PVelocity, s.AvgLoadRate);

        [Fact]
        public void OpenedFileBecomesAProjectAndTheHubShowsPreviousProjects()
        {
            StartConnected();
            // With ULT there are 11 fields: number, type, D, W, W2, peak load, Is, Is50, Qu,
            // P-wave velocity, rate.
            var file = ImportFile("Ridge", "SI", true, "1;Diametral;50;45;0;12.5;5;5.2;125;4100;30", "2;Axial;40;60;0;10;4.1;4.3;103;3900;25");
            File.AppendAllText(file, "\n"); // a final newline
            // Starting the phone with a file path opens the app on that file, which imports it.
            Assert.Contains("alert \"Project Imported\": Ridge.csv was successfully imported. [Ok]", Phone.Start(file));
            Phone.Answer();
            Assert.IsType<PreviousProjectsPage>(Phone.Top);
            Assert.Equal(new[] { "Ridge" }, Rows("projectView"));
            Assert.Equal(new[]
            {
                (1, "Diametral", 50.0, 45.0, 0.0, 12.5, 5.0, 5.2, 125.0, 4100.0, 30.0),
                (2, "Axial", 40.0, 60.0, 0.0, 10.0, 4.1, 4.3, 103.0, 3900.0, 25.0),
            }, Stored("Ridge").Select(Row));
            using (var db = new SQLite.SQLiteConnection(Path.Combine(Home, "AlviVik.db3")))
            {
                var p = db.Get<Project>("Ridge");
                // "SI" is stored as UnitSystem false, and the five-field averages header gives
                // UltWasEnabled true.
                Assert.Equal(("J-17", "North pit", "B-4", "Basalt cores", "Vertical", "3%", false, true),
                    (p.JobNo, p.Location, p.BoringNo, p.Description, p.Orientation, p.WaterContent, p.UnitSystem, p.UltWasEnabled));
                // The Project Created field is parsed into CreatedDate.
                Assert.Equal(new System.DateTime(2024, 5, 1, 10, 30, 0), p.CreatedDate);
            }

            // Importing the same file again is refused, and the specimen count stays at 2.
            Assert.Contains("alert \"Error\": Imported project has the same name as existing project [Ok]", Phone.Start(file));
            Phone.Answer();
            Assert.Equal(2, Stored("Ridge").Count);
        }

        [Fact]
        public void OpenedFileBeforeFirstSetupAsksForTheSetup()
        {
            // The phone starts without StartConnected, so no first setup exists when the file is
            // opened.
            var shown = Phone.Start(ImportFile("Early", "SI", true, "1;Diametral;50;45;0;12.5;5;5.2;125;4100;30"));
            Assert.Contains("alert \"Error\": Please complete first setup before attempting to open files [Ok]", shown);
            Phone.Answer();
            Assert.IsType<FirstConnectionScreen>(Phone.Top);
        }

        [Fact]
        public void ImportConvertsImperialColumnsAndReadsTheRateColumnByUlt()
        {
            StartConnected();
            // The plain files have no P-wave column, so the rate is field 10 instead of 11 and
            // PVelocity is stored as 0.
            foreach (var file in new[]
            {
                ImportFile("ImpUlt", "USCS", true, "1;Irregular;2;1.5;1;3;0.5;0.6;15;13000;6"),
                ImportFile("ImpPlain", "USCS", false, "1;Axial;2;1.5;0;3;0.5;0.6;15;6"),
                ImportFile("SiPlain", "SI", false, "1;Axial;50;40;0;12;4;4.5;100;20"),
            })
            {
                Assert.Contains("alert \"Project Imported\"", Phone.Start(file));
                Phone.Answer();
            }
            // inches * 25.4, kip * 4.448 (load and rate), ksi * 6.895, ft/s / 3.281
            var ult = Row(Stored("ImpUlt").Single());
            Assert.Equal((1, "Irregular"), (ult.Item1, ult.Item2));
            // Worked example: 2 in gives 50.8 mm, 3 kip gives 13.344 kN, 0.5 ksi gives 3.4475 MPa,
            // and the rate of 6 gives 26.688. Is, Is50 and qu all use the ksi factor.
            Assert.Equal(new[] { 50.8, 38.1, 25.4, 13.344, 3.4475, 4.137, 103.425, 13000 / 3.281, 26.688 },
                new[] { ult.Item3, ult.Item4, ult.Item5, ult.Item6, ult.Item7, ult.Item8, ult.Item9, ult.Item10, ult.Item11 }, new Near());
            var plain = Row(Stored("ImpPlain").Single());
            Assert.Equal(new[] { 50.8, 38.1, 0, 13.344, 3.4475, 4.137, 103.425, 0, 26.688 },
                new[] { plain.Item3, plain.Item4, plain.Item5, plain.Item6, plain.Item7, plain.Item8, plain.Item9, plain.Item10, plain.Item11 }, new Near());
            // SI values are stored unchanged.
            Assert.Equal((1, "Axial", 50.0, 40.0, 0.0, 12.0, 4.0, 4.5, 100.0, 0.0, 20.0), Row(Stored("SiPlain").Single()));

            // A non-numeric dimension makes the whole import fail with an alert naming the file.
            Assert.Contains("alert \"Error\": Bad.csv could not be imported, please check the file [Ok]", Phone.Start(ImportFile("Bad", "SI", false, "1;Axial;fifty")));
        }

        /// <summary>
        /// Compares doubles within 1e-9 so that converted values need not match exactly.
        /// </summary>
        class Near : IEqualityComparer<double>
        {
            public bool Equals(double a, double b) => System.Math.Abs(a - b) < 1e-9;
            /// <summary>
            /// A constant hash keeps every pair of values on the Equals check, which a tolerant
            /// Equals requires.
            /// </summary>
            public int GetHashCode(double d) => 0;
        }

        [Fact]
        public void ExportMailsTheCsvOrSavesItToExternalStorage()
        {
            StartConnected();
            Phone.Tap("SettingsButton");
            // The address saved in Settings becomes the mail recipient.
            Phone.Type("EmailEntry", "lab@quarry.test");
            Phone.Back();
            NewProject("Beta");
            Specimen("Diametral", "50", "48");
            Assert.Contains("action sheet \"Please choose what to do with the file:\" [E-Mail] [Save to File] [Cancel]", Phone.Tap("MailButton"));
            var mail = Phone.Answer("E-Mail");
            // The export file is named after the tester's serial number, not the project.
            var csv = Path.Combine(Home, "Projects", "LORVOFEN-0001.csv");
            Assert.Contains("e-mail: to lab@quarry.test; subject \"Beta Test Results\"; body \"Please find attached the results from your " +
                "Point Load Tester with Serial Number: LORVOFEN-0001\"; attachment content://com.EVNOTRA.LORVOFEN.myfileprovider/", mail);
            // The export is UTF-16 and tab-separated, unlike the semicolon files the import reads.
            var lines = File.ReadAllText(csv, Encoding.Unicode).Split('\n');
            Assert.Equal("Project Name:\tBeta", lines[0]);
            // An untested specimen exports zeros, with N/A in the P-wave column.
            Assert.Equal("1\tDiametral\t50\t48\t0\t0\t0\t0\t0\tN/A\t0", lines.Last());

            // The save target is the EXTERNAL_STORAGE folder, or the sdcard folder under HOME when
            // that variable is unset, in two fixed subfolders.
            var saved = Path.Combine(System.Environment.GetEnvironmentVariable("EXTERNAL_STORAGE") ?? Path.Combine(Home, "sdcard"), "EVNOTRA", "LORVOFEN", "LORVOFEN-0001.csv");
            Phone.Tap("MailButton");
            Assert.Contains("alert \"Success!\"", Phone.Answer("Save to File"));
            Phone.Answer();
            // Saving copies the mailed file byte for byte.
            Assert.Equal(File.ReadAllBytes(csv), File.ReadAllBytes(saved));

            // An existing file at the target triggers an overwrite prompt; No keeps its contents
            // and Yes replaces them.
            File.WriteAllText(saved, "older");
            Phone.Tap("MailButton");
            Assert.Contains("alert \"Warning\": Text file already exists in destination folder, do you want to overwrite it? [Yes] [No]", Phone.Answer("Save to File"));
            Phone.Answer("No");
            Assert.Equal("older", File.ReadAllText(saved));
            Phone.Tap("MailButton");
            Phone.Answer("Save to File");
            Assert.Contains("alert \"Success!\"", Phone.Answer("Yes"));
            Assert.Equal(File.ReadAllBytes(csv), File.ReadAllBytes(saved));
        }
    }
}
