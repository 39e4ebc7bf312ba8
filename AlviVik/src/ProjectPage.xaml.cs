/*
 * Runs the point load test screen for one project. It loads the project and its specimens through
 * ProjectsDataAccess and SpecimensDataAccess, shows the specimen picked by specimenCounter, and
 * draws a live load line chart and a peak-load column chart. While the page is visible,
 * ConnSingleton messages go to MessageHandler, whose first character picks load, displacement,
 * wave, time, connection, end-of-specimen or measured handling. That handling fills shared string
 * fields and labels, which UpdateCurrentSpec later parses back and saves. UpdateAverages then
 * refreshes the column chart and averages, and CreateText exports a tab-separated file.
 */
using AlviVik.DataModels;
using AlviVik.Helpers;
using PCLStorage;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Syncfusion.SfChart.XForms;

namespace AlviVik
{
    public partial class ProjectPage : ContentPage
    {
        /// <summary>
        /// Shared connection object: this page reads and sets its lastPage, currentProject,
        /// connStatus, byteNo and CounterF, sends it command strings and listens to its GotMessage
        /// event.
        /// </summary>
        ConnSingleton singleton = ConnSingleton.Instance;
        SpecimensDataAccess specAccess;
        ProjectsDataAccess projAccess;
        List<string> BLENames = new List<string>();
        /// <summary>
        /// Horizontal distance of the current pan gesture, reset to 0 when a pan starts and read
        /// only when it completes.
        /// </summary>
        double panValueRunning;
        /// <summary>
        /// Elapsed test time as text in seconds and hundredths, built from "t" messages, with "0"
        /// meaning no time yet.
        /// </summary>
        string timeS = "0";
        /// <summary>
        /// SpecNo of the specimen shown and updated. SpecNo values run 1 to totalSpecNo, and 0
        /// means the project has no specimen.
        /// </summary>
        int specimenCounter = 1;
        /// <summary>
        /// X value of the next live chart point, rebuilt from a fixed base plus timeS seconds so
        /// the time axis can format it as minutes and seconds.
        /// </summary>
        DateTime time = new DateTime(2015, 1, 1);
        string knValS = "0";
        string kipValS = "0";
        string mmGapS = "0";
        string mmDefS = "0";
        string inDefS = "0";
        /// <summary>
        /// Displacement in mm taken when the load first rose above 0.25 kN, and used as the zero
        /// point for deformation until an "e" message clears it.
        /// </summary>
        double startingDisp;
        string msValS = "0";
        string ftsValS = "0";
        /// <summary>
        /// Set once the load reaches Settings.StartLoad and Clear has been started. It drops when
        /// the load falls back below, so the next rise clears the readings again.
        /// </summary>
        bool readyToStart;
        /// <summary>
        /// Once true, "r" messages stop changing the wave label until Clear or an out-of-range
        /// reading sets it back to false.
        /// </summary>
        bool gotPWaveVal;
        /// <summary>
        /// false shows load against time and true shows load against deformation, flipped by
        /// ChartClicked.
        /// </summary>
        bool dispOrTime;
        /// <summary>
        /// Makes the negative gap alert appear at most once each time the page appears.
        /// </summary>
        bool negativeGapShown;
        bool startingDispHasValue;
        /// <summary>
        /// Gates every reading, swipe and end-of-specimen message. It is set by OnAppearing and
        /// cleared when the newest specimen is deleted.
        /// </summary>
        bool testRunning;
        string previousTime;
        /// <summary>
        /// SpecNo of the project's last specimen, set by GetSpecimen and used as the specimen count
        /// for paging and deletion.
        /// </summary>
        int totalSpecNo;
        /// <summary>
        /// SpecNo of the column picked on the bar chart (selected index plus one), with 0 meaning
        /// nothing has been picked.
        /// </summary>
        int specToDeleteFromGraph;
        /// <summary>
        /// Average Is and P-wave velocity have no labels on screen, so UpdateAverages keeps them
        /// here as text for the CSV export.
        /// </summary>
        string avgIsString;
        string avgPVelString;

        /// <summary>
        /// Live points bound to lineSeries. A new test starts with Clear emptying it.
        /// </summary>
        private ObservableCollection<DataModel> data;
        LineSeries lineSeries = new LineSeries();
        ColumnSeries colSeries = new ColumnSeries();
        /// <summary>
        /// One item per specimen, holding its SpecNo and its peak load in both kN and kip, and
        /// bound to colSeries.
        /// </summary>
        private ObservableCollection<PkLoadDataModel> peakLoads;

        /// <summary>
        /// AppearingEvents
        /// </summary>
        protected override void OnDisappearing()
        {
            // Pairs with the subscription in OnAppearing. Without this, each return to the page
            // would add another handler and every message would be handled more than once.
            singleton.GotMessage -= MessageHandler;
            base.OnDisappearing();
        }

        /// <summary>
        /// Picks the test state from the page that was left, then sets lastPage to "project".
        /// Coming back from "measdone" resumes testing on the last specimen, while "previous
        /// projects" or "measurements" pauses on specimen 1. Other values keep the current state.
        /// </summary>
        protected override async void OnAppearing()
        {
            base.OnAppearing();
            singleton.GotMessage += MessageHandler;

            if (singleton.lastPage == "measdone")
            {
                var currentProject = projAccess.GetProject(singleton.currentProject);
                // Uses the last stored specimen as the one under test. This assumes the project
                // has at least one specimen.
                specimenCounter = currentProject.Specimens.Last().SpecNo;
                testRunning = true;
                Device.BeginInvokeOnMainThread(() =>
                    {
                        statusLabel.Text = "Status: " + "Ready to Test";
                    });
                // Sends "Q" and then "P" to the device, the same pair Clear sends last when it
                // restarts readings.
                await singleton.SendString("Q");
                await singleton.SendString("P");
            }
            else if (singleton.lastPage == "previous projects" || singleton.lastPage == "measurements")
            {
                // Coming from the project list or the measurements page, paging starts at the
                // first specimen, and "S" is sent before testRunning turns false.
                specimenCounter = 1;
                Device.BeginInvokeOnMainThread(() =>
                    {
                        statusLabel.Text = "Status: " + "Test Paused";
                    });
                await singleton.SendString("S");
                testRunning = false;
            }
            // With lastPage set here, appearing again from any other page matches neither branch
            // above and leaves the test state as it was.
            singleton.lastPage = "project";
            negativeGapShown = false;
            // Unit captions are set first. GetSpecimen then sets totalSpecNo and fills the values,
            // and UpdateAverages refills the column chart.
            UpdateLabels();
            GetSpecimen();
            UpdateAverages();

        }

        /// <summary>
        /// mainthings
        /// </summary>
        public ProjectPage()
        {
            InitializeComponent();
            NavigationPage.SetHasBackButton(this, false);
            specAccess = new SpecimensDataAccess();
            projAccess = new ProjectsDataAccess();
            data = new ObservableCollection<DataModel>();
            peakLoads = new ObservableCollection<PkLoadDataModel>();

            lineSeries.Label = "Live Data";
            lineSeries.Color = Color.FromHex("#0072C6");

            colSeries.Color = Color.FromHex("#0072C6");
            colSeries.EnableTooltip = true;
            colSeries.EnableDataPointSelection = true;
            colSeries.SelectedDataPointColor = Color.Teal;

            // Binding paths name properties on DataModel and PkLoadDataModel, so they must match
            // those property names exactly. The Y path follows Settings.Units, so kip values are
            // plotted in US mode.
            lineSeries.ItemsSource = data;
            colSeries.ItemsSource = peakLoads;
            colSeries.XBindingPath = "Id";
            lineSeries.XBindingPath = "date";
            if (!AlviVik.Helpers.Settings.Units)
            {
                colSeries.YBindingPath = "kNMaxValue";
                lineSeries.YBindingPath = "kNValue";
            }
            else
            {
                colSeries.YBindingPath = "kipMaxValue";
                lineSeries.YBindingPath = "kipValue";
            }
            lineSeries.EnableAnimation = true;

            // These handlers keep the bar chart's visible range at least 5 wide on X and 20% above
            // the tallest column on Y.
            barChart.PrimaryAxis.ActualRangeChanged += barPrimaryAxis_ActualRangeChanged;
            barChart.SecondaryAxis.ActualRangeChanged += barSecondaryAxis_ActualRangeChanged;

            barChart.Series.Add(colSeries);
            lineChart.Series.Add(lineSeries);

            barChart.SelectionChanged += (object sender, ChartSelectionEventArgs e) =>
            {
                // Turns the zero-based index of the picked column into a SpecNo. This relies on
                // peakLoads being filled in SpecNo order, so index 2 picks specimen 3.
                specToDeleteFromGraph = e.SelectedDataPointIndex + 1;
            };

            FinishButton.Clicked += async (sender, e) =>
            {
                // While testing, the label values are first saved into the current specimen, so
                // the last reading is kept before going back to the root page.
                if (testRunning)
                {
                    UpdateCurrentSpec();
                    UpdateAverages();
                }
                await Navigation.PopToRootAsync();
            };

            // Deletes the specimen picked on the column chart when the landscape graph is visible,
            // or otherwise the one being shown. Later specimens are then renumbered so that SpecNo
            // stays without gaps.
            DeleteButton.Clicked += async (sender, e) =>
            {
                var thisProject = projAccess.GetProject(singleton.currentProject);
                string alertMessage = "";
                Specimen currentSpecimen;
                if (maxGraph.IsVisible)
                {
                    if (specToDeleteFromGraph == 0)
                    {
                        // Nothing has been picked on the chart yet, so nothing is deleted.
                        return;
                    }
                    currentSpecimen = thisProject.Specimens.Find(item => item.SpecNo == specToDeleteFromGraph);
                    alertMessage = string.Format("Specimen {0} will be deleted, continue?", specToDeleteFromGraph);
                }
                else
                {
                    currentSpecimen = thisProject.Specimens.Find(item => item.SpecNo == specimenCounter);
                    alertMessage = string.Format("Specimen {0} will be deleted, continue?", specimenCounter);
                }
                var confirmDelete = await DisplayAlert("Warning", alertMessage, "Yes", "No");
                if (confirmDelete)
                {
                    var specToDelete = currentSpecimen.SpecNo;
                    // Removing the newest specimen leaves no specimen to test, so testing is
                    // paused.
                    if (specToDelete == totalSpecNo)
                    {
                        testRunning = false;
                        statusLabel.Text = "Status: " + "Test Paused";
                    }
                    specAccess.DeleteSpecimen(currentSpecimen);
                    // Each specimen after the deleted one moves down by one. For example, deleting
                    // 2 of 4 turns 3 into 2 and 4 into 3. Specimens 1 and 2 give new values of 0
                    // and 1, which are below 2, so they are left alone.
                    foreach (var item in thisProject.Specimens)
                    {
                        var itemNewIndex = item.SpecNo - 1;
                        if (itemNewIndex >= specToDelete)
                        {
                            item.SpecNo = itemNewIndex;
                            specAccess.UpdateSpecimen(item);
                        }
                    }
                    // Reread after renumbering so that the counter and the views use the stored
                    // SpecNo values.
                    thisProject = projAccess.GetProject(singleton.currentProject);
                    // A project left without specimens has no current one (0).
                    specimenCounter = thisProject.Specimens.LastOrDefault()?.SpecNo ?? 0;
                    GetSpecimen();
                    UpdateAverages();
                }
            };

            AddButton.Clicked += async (sender, e) =>
            {
                // The measurements page opens only while connStatus is "connected". Otherwise an
                // alert is shown.
                if (singleton.connStatus == "connected")
                {
                    Device.BeginInvokeOnMainThread(() =>
                        {
                            Navigation.PushAsync(new MeasurementsPage());
                        });
                }
                else
                {
                    await DisplayAlert("Error", "LORVOFEN is disconnected, please check connection status and try again", "Ok");
                }
                
            };

            MailButton.Clicked += async (sender, e) =>
            {
                // iOS goes straight to mail. Other platforms ask first, and choosing Cancel or
                // closing the sheet does nothing.
                if (Device.RuntimePlatform == Device.iOS)
                {
                    CreateText("mail");
                }
                else
                {
                    string action = await DisplayActionSheet("Please choose what to do with the file:", "Cancel", null, "E-Mail", "Save to File");
                    if (action == "E-Mail")
                    {
                        CreateText("mail");
                    }
                    else if (action == "Save to File")
                    {
                        CreateText("file");
                    }
                }
            };

            SizeChanged += (sender, e) =>
            {
                // Portrait shows relLay and landscape shows the maxGraph chart. The Delete button
                // uses maxGraph's visibility to choose what to delete.
                if (IsPortrait(this))
                {
                    relLay.IsVisible = true;
                    maxGraph.IsVisible = false;
                }
                else
                {
                    relLay.IsVisible = false;
                    maxGraph.IsVisible = true;
                }
            };
        }

        /// <summary>
        /// Switches the live chart between load against time and load against deformation. A new
        /// primary axis replaces the old one each time, and the binding paths follow
        /// Settings.Units.
        /// </summary>
        void ChartClicked(object sender, EventArgs e)
        {
            dispOrTime = !dispOrTime;
            if (!dispOrTime)
            {
                lineChart.Title.Text = "Load vs. Time";
                lineChart.PrimaryAxis = new DateTimeAxis { ShowMajorGridLines = false, ShowMinorGridLines = false };
                lineChart.PrimaryAxis.Title.Text = "Time";
                // Shows X values, built from the base DateTime plus elapsed seconds, as
                // minutes:seconds. For example, 75.5 s shows as 01:15.
                lineChart.PrimaryAxis.LabelStyle.LabelFormat = "mm:ss";
                if (!AlviVik.Helpers.Settings.Units)
                {
                    lineSeries.XBindingPath = "date";
                    lineSeries.YBindingPath = "kNValue";
                }
                else
                {
                    lineSeries.XBindingPath = "date";
                    lineSeries.YBindingPath = "kipValue";
                }
            }
            else
            {
                lineChart.Title.Text = "Load vs. Deformation";
                lineChart.PrimaryAxis = new NumericalAxis();
                lineChart.PrimaryAxis.Title.Text = "Deformation";
                if (!AlviVik.Helpers.Settings.Units)
                {
                    lineSeries.XBindingPath = "mmValue";
                    lineSeries.YBindingPath = "kNValue";
                }
                else
                {
                    lineSeries.XBindingPath = "inValue";
                    lineSeries.YBindingPath = "kipValue";
                }

            }
        }

        /// <summary>
        /// Pages through specimens on a horizontal swipe, using the total X distance recorded by
        /// the last Running update.
        /// </summary>
        void OnPanUpdated(object sender, PanUpdatedEventArgs e)
        {
            switch (e.StatusType)
            {
                case GestureStatus.Started:
                    panValueRunning = 0;
                    break;
                case GestureStatus.Running:
                    panValueRunning = e.TotalX;
                    break;
                case GestureStatus.Completed:
                    // A swipe left moves forward and a swipe right moves back, wrapping around at
                    // the ends. A swipe longer than 500 px jumps to the last or first specimen.
                    // Swipes are ignored while a test is running.
                    if (panValueRunning < -500 && !testRunning)
                    {
                        // For example, a swipe of -200 px while on specimen 3 of 3 wraps to
                        // specimen 1, and a swipe of -600 px jumps straight to the last one.
                        specimenCounter = totalSpecNo;
                        GetSpecimen();
                    }
                    else if (panValueRunning < -100 && !testRunning)
                    {
                        if (specimenCounter < totalSpecNo)
                        {
                            specimenCounter++;
                        }
                        else
                        {
                            specimenCounter = 1;
                        }
                        GetSpecimen();
                    }
                    // This is a separate check from the one above, but a negative distance can
                    // never be above 100, so at most one direction runs for each swipe.
                    if (panValueRunning > 500 && !testRunning)
                    {
                        specimenCounter = 1;
                        GetSpecimen();
                        break;
                    }
                    else if (panValueRunning > 100 && !testRunning)
                    {
                        if (specimenCounter > 1)
                        {
                            specimenCounter--;
                        }
                        else
                        {
                            specimenCounter = totalSpecNo;
                        }
                        GetSpecimen();
                    }
                    break;
            }
        }

        /// <summary>
        /// Equal width and height count as landscape.
        /// </summary>
        static bool IsPortrait(Page p)
        {
            return p.Width < p.Height;
        }

        /// <summary>
        /// Sets the unit captions from Settings.Units and hides the wave labels for projects where
        /// UltWasEnabled is false.
        /// </summary>
        private void UpdateLabels()
        {
            if (!AlviVik.Helpers.Settings.Units)
            {
                Device.BeginInvokeOnMainThread(() =>
                    {
                        loadTitleLbl.Text = "Load, kN";
                        defTitleLbl.Text = "Deformation, mm";
                        pkLoadUnitsLbl.Text = "kN";
                        pwaveUnitsLbl.Text = "m/s";
                        loadRateUnitsLbl.Text = "kN/min";
                        dUnitsLbl.Text = "mm";
                        w1UnitsLbl.Text = "mm";
                        w2UnitsLbl.Text = "mm";
                        avgQuUnitsLbl.Text = "MPa";
                        avgPkLoadUnitsLbl.Text = "kN";
                        avgIs50UnitsLbl.Text = "MPa";
                    });
            }
            else
            {
                Device.BeginInvokeOnMainThread(() =>
                    {
                        loadTitleLbl.Text = "Load, kip";
                        defTitleLbl.Text = "Deformation, in";
                        pkLoadUnitsLbl.Text = "kip";
                        pwaveUnitsLbl.Text = "ft/s";
                        loadRateUnitsLbl.Text = "kip/min";
                        dUnitsLbl.Text = "in";
                        w1UnitsLbl.Text = "in";
                        w2UnitsLbl.Text = "in";
                        avgQuUnitsLbl.Text = "ksi";
                        avgPkLoadUnitsLbl.Text = "kip";
                        avgIs50UnitsLbl.Text = "ksi";
                    });
            }
            // Reads the project on the main thread. The three P-wave labels are shown or hidden
            // together.
            Device.BeginInvokeOnMainThread(() =>
                {
                    var thisProject = projAccess.GetProject(singleton.currentProject);
                    pwaveLbl.IsVisible = thisProject.UltWasEnabled;
                    pwaveTitleLbl.IsVisible = thisProject.UltWasEnabled;
                    pwaveUnitsLbl.IsVisible = thisProject.UltWasEnabled;
                });
        }

        /// <summary>
        /// Shows the project name and the specimen whose SpecNo equals specimenCounter, converting
        /// the stored SI values to US units when Settings.Units is set.
        /// </summary>
        private void GetSpecimen()
        {
            Project thisProject = projAccess.GetProject(singleton.currentProject);
            Device.BeginInvokeOnMainThread(() =>
                {
                    projectLabel.Text = "Project: " + thisProject.Name;
                });
            try
            {
                // The current specimen comes from specimenCounter. A null Specimens list throws
                // ArgumentNullException, which is swallowed, and an empty list gives 0, so
                // neither shows a specimen.
                totalSpecNo = thisProject.Specimens.LastOrDefault()?.SpecNo ?? 0;
                if (totalSpecNo > 0)
                {
                    Specimen currentSpecimen = thisProject.Specimens.Find(item => item.SpecNo == specimenCounter);
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        typeLbl.Text = currentSpecimen.Type;
                        // Shows, for example, "3 of 5", with totalSpecNo as the count.
                        specimenLbl.Text = string.Format("{0} of {1}", currentSpecimen.SpecNo.ToString(), totalSpecNo.ToString());
                        pwaveLbl.Text = currentSpecimen.PVelocity.ToString();
                    });
                    if (!AlviVik.Helpers.Settings.Units)
                    {
                        Device.BeginInvokeOnMainThread(() =>
                        {
                            // SI mode shows peak load to 1 decimal, load rate as a whole number
                            // and sizes to 2 decimals. US mode below uses 3 decimals for inches.
                            pkLoadLbl.Text = currentSpecimen.PkLoad.ToString("F1");
                            loadRateLbl.Text = currentSpecimen.AvgLoadRate.ToString("F0");
                            dLbl.Text = currentSpecimen.Diameter.ToString("F2");
                            w1Lbl.Text = currentSpecimen.Width.ToString("F2");
                            w2Lbl.Text = currentSpecimen.Width2.ToString("F2");
                        });
                    }
                    else
                    {
                        Device.BeginInvokeOnMainThread(() =>
                        {
                            // Stored values are SI. kN / 4.44822162 gives kip, mm / 25.4 gives
                            // inches and m/s * 3.2808399 gives ft/s.
                            pwaveLbl.Text = (currentSpecimen.PVelocity * 3.2808399).ToString();
                            pkLoadLbl.Text = (currentSpecimen.PkLoad / 4.44822162).ToString("F1");
                            loadRateLbl.Text = (currentSpecimen.AvgLoadRate / 4.44822162).ToString("F0");
                            dLbl.Text = (currentSpecimen.Diameter / 25.4).ToString("F3");
                            w1Lbl.Text = (currentSpecimen.Width / 25.4).ToString("F3");
                            w2Lbl.Text = (currentSpecimen.Width2 / 25.4).ToString("F3");
                        });
                    }
                }
            }
            catch (ArgumentNullException)
            {
            }
        }

        /// <summary>
        /// Appends a new specimen numbered one past the last. It copies the last specimen's
        /// diameter, widths and type, sets its results to zero, and makes it the current specimen.
        /// </summary>
        private void AddSpecimen()
        {
            var thisProject = projAccess.GetProject(singleton.currentProject);
            int specNo = 0;
            try
            {
                // For example, a last SpecNo of 4 gives 5, and specimenCounter follows it so the
                // new specimen is the one shown and updated.
                specNo = (thisProject.Specimens.Last().SpecNo + 1);
                specimenCounter = specNo;
            }
            catch (ArgumentNullException)
            {

            }
            var lastDiameter = thisProject.Specimens.Last().Diameter;
            var lastWidth = thisProject.Specimens.Last().Width;
            var lastWidth2 = thisProject.Specimens.Last().Width2;
            var lastType = thisProject.Specimens.Last().Type;
            specAccess.AddNewSpecimen(specNo, lastDiameter, lastWidth, lastWidth2, 0, 0, 0, 0, lastType, 0, 0, singleton.currentProject);
            // The specimen just created by AddNewSpecimen is taken as the last item in
            // specAccess.Specimens.
            Specimen newSpecimen = specAccess.Specimens.Last();
            specAccess.SaveSpecimen(newSpecimen);
            // specNo stays 0 only when the catch above ran, and then the project gets a new list
            // holding just this specimen.
            if (specNo == 0)
            {
                thisProject.Specimens = new List<Specimen> { newSpecimen };
            }
            else
            {
                thisProject.Specimens.Add(newSpecimen);
                
            }
            projAccess.UpdateProject(thisProject);
        }

        /// <summary>
        /// Parses the on-screen peak load, wave velocity and load rate back into numbers, converts
        /// them to SI, works out Is, Is50 and qu from the specimen's sizes, and saves them into the
        /// current specimen.
        /// </summary>
        private void UpdateCurrentSpec()
        {
            Specimen currentSpec = projAccess.GetProject(singleton.currentProject).Specimens.Find(item => item.SpecNo == specimenCounter);
            double p = 0;
            double Is = 0;
            double Is50 = 0;
            double diam = 0;
            double area = 0;
            double pkLoad = 0;
            double pVel = 0;
            double avgLoadRate = 0;
            pkLoad = Convert.ToDouble(pkLoadLbl.Text);
            // "NC" and "OFF" are the markers MessageHandler writes for out-of-range wave readings.
            // In that case, or when parsing fails, the velocity stays 0.
            if (pwaveLbl.Text != "NC" && pwaveLbl.Text != "OFF")
            {
                Double.TryParse(pwaveLbl.Text, out pVel);
            }
            avgLoadRate = Convert.ToDouble(loadRateLbl.Text);
            // Labels show US values in US mode, so they are turned back into SI before being
            // stored.
            if (Settings.Units)
            {
                pkLoad *= 4.44822162;
                pVel = pVel / 3.2808399;
                avgLoadRate *= 4.44822162;
            }
            // Diametral specimens use the diameter squared as the area. The other types use
            // 4·W·D/π, with W the average of the two widths for "Irregular", and take the square
            // root as an equivalent diameter.
            if (currentSpec.Type == "Diametral")
            {
                diam = currentSpec.Diameter;
                area = Math.Pow(diam, 2);
            }
            else if (currentSpec.Type == "Irregular")
            {
                area = (4 * ((currentSpec.Width + currentSpec.Width2) / 2) * currentSpec.Diameter) / Math.PI;
                diam = Math.Sqrt(area);
            }
            else
            {
                area = (4 * currentSpec.Width * currentSpec.Diameter) / Math.PI;
                diam = Math.Sqrt(area);
            }
            // Load in kN times 1000 gives N, and dividing by an area in mm² gives MPa. For
            // example, a 50 mm diametral specimen at 5 kN gives 5000 / 2500 = 2 MPa, and
            // (50/50)^0.45 leaves Is50 = 2.
            Is = (pkLoad * 1000) / area;
            Is50 = Math.Pow(diam / 50, .45) * Is;
            // qu is a cubic in Is50 with coefficients from Settings, so all zeros except quLin =
            // 24 would turn Is50 = 2 into 48.
            p = Settings.quConst + Settings.quLin * Is50 + Settings.quQuad * Math.Pow(Is50, 2) + Settings.quCubic * Math.Pow(Is50, 3);
            currentSpec.PkLoad = pkLoad;
            currentSpec.Qu = p;
            currentSpec.Is = Is;
            currentSpec.Is50 = Is50;
            currentSpec.PVelocity = pVel;
            currentSpec.AvgLoadRate = avgLoadRate;
            specAccess.UpdateSpecimen(currentSpec);
        }

        /// <summary>
        /// Rebuilds the column chart from the project's specimens and shows the averages of qu,
        /// peak load and Is50. Average Is and P-wave velocity are kept as text for the export.
        /// </summary>
        private void UpdateAverages()
        {
            var thisProject = projAccess.GetProject(singleton.currentProject);
            Device.BeginInvokeOnMainThread(() =>
                {
                    // Each column keeps kN and kip values, so the YBindingPath chosen in the
                    // constructor can use either one.
                    peakLoads.Clear();
                    foreach (Specimen Speci in thisProject.Specimens)
                    {
                        peakLoads.Add(new PkLoadDataModel(Speci.SpecNo, Speci.PkLoad, (Speci.PkLoad / 4.44822162)));
                    }
                });
            // A project without specimens averages to 0.
            var specimens = thisProject.Specimens.DefaultIfEmpty(new Specimen());
            // Zero-valued specimens, such as one just added, count toward the averages. For
            // example, peak loads of 6 and 0 average to 3.
            double avgQu = specimens.Average(specInProj => specInProj.Qu);
            double avgPkLoad = specimens.Average(specInProj => specInProj.PkLoad);
            double avgIs50 = specimens.Average(specInProj => specInProj.Is50);
            double avgIs = specimens.Average(specInProj => specInProj.Is);
            double avgPVel = specimens.Average((specInProj => specInProj.PVelocity));

            if (AlviVik.Helpers.Settings.Units)
            {
                // Averages are taken over stored SI values, including specimens that are still
                // zero. Dividing by 6.89475728 turns MPa into ksi.
                avgQu = avgQu / 6.89475728;
                avgPkLoad = avgPkLoad / 4.44822162;
                avgIs50 = avgIs50 / 6.89475728;
                avgIs = avgIs / 6.89475728;
                avgPVel = avgPVel * 3.2808399;
            }
            Device.BeginInvokeOnMainThread(() =>
                {
                    // Averages are shown as qu to 0 decimals, peak load to 1 and Is50 to 2.
                    avgQuLbl.Text = avgQu.ToString("F0");
                    avgPkLoadLbl.Text = avgPkLoad.ToString("F1");
                    avgIs50Lbl.Text = avgIs50.ToString("F2");
                    avgIsString = avgIs.ToString("F2");
                    avgPVelString = avgPVel.ToString("F0");
                });
        }

        /// <summary>
        /// Resets the device and the page for a new test. It sends "S", waits, sends "R", zeroes
        /// the link counters, the chart, the labels and the readings, waits again, and then sends
        /// "Q" and "P".
        /// </summary>
        private async void Clear()
        {
            // Callers do not await this async void method. MessageHandler sets readyToStart
            // straight after calling it, while these delays are still pending.
            await singleton.SendString("S");
            await Task.Delay(500);
            await singleton.SendString("R");
            singleton.byteNo = 0;
            singleton.CounterF = 0;
            Device.BeginInvokeOnMainThread(() =>
                {
                    if (data.Count > 0)
                    {
                        data.Clear();
                    }
                    loadLbl.Text = "0";
                    defLbl.Text = "0";
                    pwaveLbl.Text = "0";
                });
            knValS = "0";
            kipValS = "0";
            mmDefS = "0";
            inDefS = "0";
            mmGapS = "0";
            msValS = "0";
            ftsValS = "0";
            timeS = "0";
            // Moves the time axis back to its base so new points start at 00:00.
            time = new DateTime(2015, 1, 1);
            gotPWaveVal = false;
            await Task.Delay(500);
            await singleton.SendString("Q");
            await singleton.SendString("P");
        }

        /// <summary>
        /// Builds a tab-separated report of project details, averages and one row per specimen. It
        /// writes the report as &lt;SerialNumber&gt;.csv in the local "Projects" folder, then mails
        /// it ("mail") or opens a save dialog ("file").
        /// </summary>
        private async void CreateText(string intent)
        {
            var thisProject = projAccess.GetProject(singleton.currentProject);
            string units;
            string pressureUnits;
            string loadUnits;
            string distanceUnits;
            string pWaveUnits;
            string loadRateUnits;

            if (!AlviVik.Helpers.Settings.Units)
            {
                units = "SI";
                pressureUnits = "MPa";
                loadUnits = "kN";
                distanceUnits = "mm";
                pWaveUnits = "m/s";
                loadRateUnits = "kN/min";
            }
                else
            {
                units = "USCS";
                pressureUnits = "ksi";
                loadUnits = "kip";
                distanceUnits = "in";
                pWaveUnits = "ft/s";
                loadRateUnits = "kip/min";
            }
            // The "g" format gives the short date and time in the device's culture.
            string creationDate = "Project Created:\t" + thisProject.CreatedDate.ToString("g");
            string fileCreationDate = "CSV Created:\t" + DateTime.Now.ToString("g");
            string projectName = "Project Name:\t" + thisProject.Name;
            string serialNumber = "Serial Number:\t" + AlviVik.Helpers.Settings.SerialNumber;
            string jobNumber = "Job Number:\t" + thisProject.JobNo;
            string unitSystem = "Unit System:\t" + units;
            string location = "Location:\t" + thisProject.Location;
            string boringNumber = "Boring Number:\t" + thisProject.BoringNo;
            string description = "Description:\t" + thisProject.Description;
            string orientation = "Orientation\t" + thisProject.Orientation;
            string waterContent = "Water Content:\t" + thisProject.WaterContent;

            string averageResults = "Average Results";

            var avgHeaderRow = string.Format("Peak Load, {0}\tIs, {1}\tIs50, {1}\tqu, {1}\tP-Wave Velocity, {2}",
                                            loadUnits,
                                            pressureUnits,
                                            pWaveUnits);
            string avgDataRow;
            // The average row reuses the text already shown on screen and the two saved strings,
            // so it reflects the last UpdateAverages call in the current units.
            if (thisProject.UltWasEnabled)
            {
                avgDataRow = string.Format("{0}\t{1}\t{2}\t{3}\t{4}",
                                avgPkLoadLbl.Text,
                                avgIsString,
                                avgIs50Lbl.Text,
                                avgQuLbl.Text,
                                avgPVelString);
            }
            else
            {
                avgDataRow = string.Format("{0}\t{1}\t{2}\t{3}\tN/A",
                                avgPkLoadLbl.Text,
                                avgIsString,
                                avgIs50Lbl.Text,
                                avgQuLbl.Text);
            }
            string headerRow = string.Format("Specimen #\tType\tDiameter, {0}\tWidth, {0}\tWidth 2, {0}\tPeak Load, {1}\tIs, {2}\tIs50, {2}\tQu, {2}\tP. Velocity, {3}\tAvg. Load Rate, {4}",
                                             distanceUnits,
                                             loadUnits,
                                             pressureUnits,
                                             pWaveUnits,
                                             loadRateUnits);

            // Lines appear in this order in the file, with the specimen rows added after the
            // column header.
            List<string> outList = new List<string> {projectName, 
                serialNumber, 
                creationDate, 
                fileCreationDate,
                jobNumber,
                unitSystem, 
                location, 
                boringNumber, 
                description,
                orientation,
                waterContent,
                averageResults,
                avgHeaderRow,
                avgDataRow,
                headerRow};

            string dataRow;
            foreach (var Speci in thisProject.Specimens)
            {
                // SI rows write the stored values without formatting. US rows divide or multiply
                // by four-digit factors (4.448, 6.895, 3.281) rather than the longer ones used on
                // screen.
                if (!AlviVik.Helpers.Settings.Units)
                {
                    if (thisProject.UltWasEnabled)
                    {
                        dataRow = string.Format("{0}\t{1}\t{2}\t{3}\t{4}\t{5}\t{6}\t{7}\t{8}\t{9}\t{10}",
                                          Speci.SpecNo,
                                          Speci.Type,
                                          Speci.Diameter,
                                          Speci.Width,
                                          Speci.Width2,
                                          Speci.PkLoad,
                                          Speci.Is,
                                          Speci.Is50,
                                          Speci.Qu,
                                          Speci.PVelocity,
                                          Speci.AvgLoadRate);
                    }
                    else {
                        // Without the wave sensor the velocity column reads N/A. Index 9 is
                        // skipped so that {10} still points to the load rate.
                        dataRow = string.Format("{0}\t{1}\t{2}\t{3}\t{4}\t{5}\t{6}\t{7}\t{8}\tN/A\t{10}",
                                          Speci.SpecNo,
                                          Speci.Type,
                                          Speci.Diameter,
                                          Speci.Width,
                                          Speci.Width2,
                                          Speci.PkLoad,
                                          Speci.Is,
                                          Speci.Is50,
                                          Speci.Qu,
                                          Speci.PVelocity,
                                          Speci.AvgLoadRate);
                    }
                }
                else
                {
                    if (thisProject.UltWasEnabled)
                    {
                        dataRow = string.Format("{0}\t{1}\t{2}\t{3}\t{4}\t{5}\t{6}\t{7}\t{8}\t{9}\t{10}",
                                          Speci.SpecNo,
                                          Speci.Type,
                                          Speci.Diameter / 25.4,
                                          Speci.Width / 25.4,
                                          Speci.Width2 / 25.4,
                                          Speci.PkLoad / 4.448,
                                          Speci.Is / 6.895,
                                          Speci.Is50 / 6.895,
                                          Speci.Qu / 6.895,
                                          Speci.PVelocity * 3.281,
                                          Speci.AvgLoadRate / 4.448);    
                    }
                    else
                    {
                        // There are only ten arguments here, so {9} is the load rate.
                        dataRow = string.Format("{0}\t{1}\t{2}\t{3}\t{4}\t{5}\t{6}\t{7}\t{8}\tN/A\t{9}",
                                          Speci.SpecNo,
                                          Speci.Type,
                                          Speci.Diameter / 25.4,
                                          Speci.Width / 25.4,
                                          Speci.Width2 / 25.4,
                                          Speci.PkLoad / 4.448,
                                          Speci.Is / 6.895,
                                          Speci.Is50 / 6.895,
                                          Speci.Qu / 6.895,
                                          Speci.AvgLoadRate / 4.448);    
                    }
                }
                outList.Add(dataRow);
            }

            // Rows are joined with "\n" only.
            string messageString = (string.Join("\n", outList));

            // PCLStorage gives the app's local storage, and the "Projects" folder is opened if it
            // already exists.
            IFolder rootFolder = await FileSystem.Current.LocalStorage.CreateFolderAsync("Projects", CreationCollisionOption.OpenIfExists);
            string path = Path.Combine(rootFolder.Path, Settings.SerialNumber + ".csv");
            // Each export replaces the file for this serial number, so every project writes to the
            // same file name.
            if (File.Exists(path))
            {
                File.Delete(path);
            }
            // UTF-16 with its byte order mark, which spreadsheet tools read as tab-separated text.
            File.WriteAllText(path, messageString, Encoding.Unicode);

            if (intent == "mail")
            {
                // Platform implementations come from DependencyService. The mail goes to
                // Settings.Email with the file attached by path.
                ISendEmailService sender = DependencyService.Get<ISendEmailService>();
                string[] to = { Settings.Email };
                sender.ComposeMail(to, thisProject.Name + " Test Results", path, "Please find attached the results from your Point Load Tester with Serial Number: " + Settings.SerialNumber, null);
            }
            else if (intent == "file")
            {
                ISaveDialog saveDialog = DependencyService.Get<ISaveDialog>();
                saveDialog.SaveFileWithDialog(path);
            }
        }

        /// <summary>
        /// Appends text to a file as UTF-16 bytes with asynchronous I/O, and blocks other access to
        /// the file until the write ends.
        /// </summary>
        private static async Task WriteTextAsync(string filePath, string text)
        {
            byte[] encodedText = Encoding.Unicode.GetBytes(text);

            using (var sourceStream = new FileStream(filePath, FileMode.Append, FileAccess.Write, FileShare.None, 4096, true))
            {
                await sourceStream.WriteAsync(encodedText, 0, encodedText.Length);
            };
        }

        /// <summary>
        /// Handles one device message: the first character is its kind and the rest is a raw count.
        /// A one-character message gets the value "0".
        /// </summary>
        void MessageHandler(string PLTmessage)
        {
            string Intent = "0";
            string Value = "0";
            if (PLTmessage.Length > 1)
            {
                Intent = PLTmessage.Substring(0, 1);
                Value = PLTmessage.Substring(1);
            }
            else
            {
                Intent = PLTmessage;
            }
            // Scales the raw count into the range 0 to 5 using singleton.BITS. For example, BITS =
            // 12 and a value of 2048 give 2.5. This runs for every message kind.
            double fVolt = (Convert.ToDouble(Value)) * 5 / Math.Pow(2, singleton.BITS);
            if (Intent == "l")
            {
                // Load in kN is a cubic in fVolt with coefficients from Settings.
                double loadKN = Settings.loadConst + Settings.loadLin * fVolt + Settings.loadQuad * Math.Pow(fVolt, 2) + Settings.loadCubic * Math.Pow(fVolt, 3);
                double loadKip = loadKN / 4.4482;
                // Negative loads are shown as zero, but loadKN itself, not the clamped
                // string, is still used for the start and peak checks.
                if (loadKN < 0)
                {
                    knValS = "0";
                    kipValS = "0";
                }
                else
                {
                    knValS = loadKN.ToString("F2");
                    kipValS = loadKip.ToString("F2");
                }
                if (testRunning)
                {
                    // Rising through StartLoad triggers a single Clear. readyToStart then blocks
                    // further clears until the load drops below StartLoad again.
                    if (loadKN >= Settings.StartLoad && !readyToStart)
                    {
                        Clear();
                        readyToStart = true;
                    }
                    else if (loadKN < Settings.StartLoad)
                    {
                        readyToStart = false;
                    }
                    if (!AlviVik.Helpers.Settings.Units)
                    {
                        // Peak hold: the label holds the highest load so far in display units, so
                        // the comparison uses kN or kip to match.
                        if (loadKN > Convert.ToDouble(pkLoadLbl.Text))
                        {
                            Device.BeginInvokeOnMainThread(() =>
                                {
                                    pkLoadLbl.Text = knValS;
                                });
                        }
                        Device.BeginInvokeOnMainThread(() =>
                        {
                            loadLbl.Text = knValS;
                        });
                    }
                    else
                    {
                        if (loadKip > Convert.ToDouble(pkLoadLbl.Text))
                        {
                            Device.BeginInvokeOnMainThread(() =>
                            {
                                pkLoadLbl.Text = kipValS;
                            });
                        }
                        Device.BeginInvokeOnMainThread(() =>
                        {
                            loadLbl.Text = kipValS;
                        });
                    }
                }
                return;
            }
            else if (Intent == "d")
            {
                // The gap in mm is a calibration cubic in fVolt plus 25.4 times
                // Settings.CrossheadPosition.
                double mmValue = Settings.dispConst + Settings.dispLin * fVolt + Settings.dispQuad * Math.Pow(fVolt, 2) + Settings.dispCubic * Math.Pow(fVolt, 3) + 25.4 * Settings.CrossheadPosition;
                double inDefValue = mmValue / 25.4;
                if (testRunning)
                {
                    // The alert is not awaited, so readings keep being handled while it is open.
                    if (mmValue < 0 && !negativeGapShown)
                    {
                        DisplayAlert("Error", "Negative distance between platens was detected, please check crosshead position and sensor calibration", "Ok");
                        negativeGapShown = true;
                    }
                    // Deformation is tracked only above 0.25 kN. The first such reading becomes
                    // the zero point, so a start of 30.00 and a reading of 29.40 show 0.60 mm.
                    if (Convert.ToDouble(knValS) > 0.25)
                    {
                        if (!startingDispHasValue)
                        {
                            startingDisp = mmValue;
                            startingDispHasValue = true;
                        }

                        double mmDeflectValue = Math.Abs(startingDisp - mmValue);
                        double inDeflectValue = Math.Abs(startingDisp / 25.4 - inDefValue);
                        mmDefS = mmDeflectValue.ToString("F2");
                        inDefS = inDeflectValue.ToString("F3");
                    }
                    // The gap is always stored, because "r" messages divide it by the wave time to
                    // get a velocity.
                    mmGapS = mmValue.ToString("F2");
                    if (!AlviVik.Helpers.Settings.Units)
                    {
                        Device.BeginInvokeOnMainThread(() =>
                            {
                                defLbl.Text = mmDefS;
                            });
                    }
                    else
                    {
                        Device.BeginInvokeOnMainThread(() =>
                            {
                                defLbl.Text = inDefS;
                            });
                    }
                }
            }
            else if (Intent == "r")
            {
                // Velocity is 1000 × gap / ultValue. For example, a gap of 50 and an ultValue of
                // 10 give 5000, shown as "5000" in SI mode or about "16404" after × 3.2808.
                double ultValue = Settings.PWaveConst + Settings.PWaveLin * fVolt - Settings.FaceToFace;
                double MsValue = 1000 * Convert.ToDouble(mmGapS) / ultValue;
                double ftsValue = MsValue * 3.2808;
                msValS = MsValue.ToString("F0");
                ftsValS = ftsValue.ToString("F0");
                // The label follows the readings until the load passes ULTThresh. The reading that
                // crosses the threshold is still shown, and later ones are ignored.
                if (testRunning && !gotPWaveVal)
                {
                    if (Convert.ToDouble(knValS) > Settings.ULTThresh)
                    {
                        gotPWaveVal = true;
                    }
                    // fVolt below 0.5 shows "OFF" and above 4.5 shows "NC". Both clear
                    // gotPWaveVal, so a value in range can still be caught later.
                    if (fVolt < .5)
                    {
                        Device.BeginInvokeOnMainThread(() =>
                            {
                                pwaveLbl.Text = "OFF";
                            });
                        gotPWaveVal = false;
                    }
                    else if (fVolt > 4.5)
                    {
                        Device.BeginInvokeOnMainThread(() =>
                            {
                                pwaveLbl.Text = "NC";
                            });
                        gotPWaveVal = false;
                    }
                    else if (!AlviVik.Helpers.Settings.Units)
                    {
                        Device.BeginInvokeOnMainThread(() =>
                            {
                                pwaveLbl.Text = msValS;
                            });
                    }
                    else
                    {
                        Device.BeginInvokeOnMainThread(() =>
                            {
                                pwaveLbl.Text = ftsValS;
                            });
                    }
                }
            }
            else if (Intent == "t")
            {
                if (testRunning)
                {
                    // Kept so that a reading that goes backwards can be rejected below.
                    previousTime = timeS;
                    if (Convert.ToInt16(singleton.mldpArray.ElementAt(2)) < 10)
                    {
                        // Builds seconds.hundredths from two bytes of mldpArray, padding with a
                        // zero below 10. For example, bytes 12 and 5 give "12.05" rather than
                        // "12.5". The separator is the phone's, which Convert.ToDouble reads.
                        timeS = (string.Format("{0}{1}0{2}", singleton.mldpArray.ElementAt(1), NumberFormatInfo.CurrentInfo.NumberDecimalSeparator, singleton.mldpArray.ElementAt(2)));
                    }
                    else
                    {
                        timeS = (string.Format("{0}{1}{2}", singleton.mldpArray.ElementAt(1), NumberFormatInfo.CurrentInfo.NumberDecimalSeparator, singleton.mldpArray.ElementAt(2)));
                    }

                    // A time lower than the last one keeps the previous value and adds no point.
                    if (Convert.ToDouble(timeS) < Convert.ToDouble(previousTime))
                    {
                        timeS = previousTime;
                        return;
                    }
                    // Load per minute from the peak label and the elapsed time. For example, a
                    // peak of 6.0 at 12.05 s gives 60 × 6.0 / 12.05 ≈ 29.9, shown as "30".
                    var loadRate = 60 * Convert.ToDouble(pkLoadLbl.Text) / Convert.ToDouble(timeS);
                    
                    // Points and the load rate are updated only while the load is above StartLoad.
                    if (Convert.ToDouble(knValS) > Settings.StartLoad)
                    {
                        Device.BeginInvokeOnMainThread(() =>
                        {
                            statusLabel.Text = "Status: " + "Testing";
                            data.Add(new DataModel(time, Convert.ToDouble(knValS), Convert.ToDouble(kipValS), Convert.ToDouble(mmDefS), Convert.ToDouble(inDefS)));
                            loadRateLbl.Text = loadRate.ToString("F0");
                        });
                        // Rebuilds the chart time from the base plus the elapsed seconds.
                        time = new DateTime(2015, 1, 1);
                        time = time.AddSeconds(Convert.ToDouble(timeS));
                    }
                }
            }
            else if (Intent == "0")
            {
                // "0" clears the serial shown on the toolbar item, and on UWP also its icon.
                Device.BeginInvokeOnMainThread(() =>
                    {
                        dcSerial.Text = "";
                        if (Device.RuntimePlatform == Device.UWP)
                        {
                            dcSerial.Icon = null;
                        }
                    });
            }
            else if (Intent == "1")
            {
                // "1" shows the device serial from Settings and, on UWP, an online icon.
                Device.BeginInvokeOnMainThread(() =>
                    {
                        dcSerial.Text = AlviVik.Helpers.Settings.SerialNumber;
                        if (Device.RuntimePlatform == Device.UWP)
                        {
                            dcSerial.Icon = "Online-64.png";
                        }
                    });
            }
            else if (Intent == "e" && testRunning)
            {
                // End of a specimen's test: time and the deformation zero point are reset so the
                // next specimen starts fresh.
                timeS = "0";
                previousTime = "0";
                startingDispHasValue = false;
                startingDisp = 0;
                Device.BeginInvokeOnMainThread(() =>
                {
                    statusLabel.Text = "Status: " + "Ready to test";
                });
                // In auto mode, a fixed specimen setup (VarSpec false) adds the next specimen with
                // copied sizes right away. A variable setup opens the measurements page so new
                // sizes can be entered.
                if (!AlviVik.Helpers.Settings.VarSpec)
                {
                    if (AlviVik.Helpers.Settings.AutoMode)
                    {
                        AddSpecimen();
                        GetSpecimen();
                    }
                }
                else
                {
                    if (AlviVik.Helpers.Settings.AutoMode)
                    {
                        if (singleton.connStatus == "connected")
                        {
                            // Stops handling messages before leaving. OnAppearing subscribes again
                            // on return, and the removal in OnDisappearing then does nothing,
                            // because the handler is no longer attached.
                            singleton.GotMessage -= MessageHandler;
                            Device.BeginInvokeOnMainThread(() =>
                            {
                                Navigation.PushAsync(new MeasurementsPage());
                            });
                        }
                        else
                        {
                            DisplayAlert("Error", "LORVOFEN is disconnected, please check connection status and try again", "Ok");
                        }
                    }
                }
            }
            else if (Intent == "m" && testRunning)
            {
                // "m" saves the current on-screen readings into the current specimen and refreshes
                // the averages and the column chart.
                UpdateCurrentSpec();
                UpdateAverages();
            }
        }

        private void barSecondaryAxis_ActualRangeChanged(object sender, ActualRangeChangedEventArgs e)
        {
            // Leaves 20% headroom above the tallest column. For example, a maximum of 10 shows up
            // to 12.
            e.VisibleMaximum = Convert.ToDouble(e.ActualMaximum) * 1.20;
        }

        private void barPrimaryAxis_ActualRangeChanged(object sender, ActualRangeChangedEventArgs e)
        {
            // With fewer than 5 specimens the X axis still shows up to 5, which keeps the columns
            // from stretching.
            if (Convert.ToDouble(e.ActualMaximum) < 5)
            {
                e.VisibleMaximum = 5;
            }
        }

        protected override bool OnBackButtonPressed()
        {
            // Returning true consumes the hardware back press, so the page can only be left with
            // the Finish button.
            DisplayAlert("Attention", "To exit this screen please press the \"Home\" button", "Ok");
            return true;
        }
    }
}
