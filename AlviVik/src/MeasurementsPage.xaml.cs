/*
 * Collects a specimen's dimensions from a live displacement reading and saves them as a new
 * specimen of the singleton's current project. While the page is visible it subscribes to the
 * connection singleton's GotMessage event, and MessageHandler turns load ("l") and displacement
 * ("d") messages into calibrated values shown in loadLbl and gapLbl. Each Read button copies
 * gapLbl into its entry and locks it, and SetMeasures checks the entries, calls AddSpecimen and
 * pushes ProjectPage. In auto mode, GetNextShadow highlights and fades the next empty entry, and
 * load thresholds trigger the reads and the saving without taps. The singleton's specCounter picks
 * the specimen type, and its lastPage value decides whether OnDisappearing deletes a just-created
 * project.
 */
using Rg.Plugins.Popup.Extensions;
using System;
using System.Linq;
using PCLStorage;
using System.Threading.Tasks;
using Xamarin.Forms;
using System.Collections.Generic;
using AlviVik.Helpers;

namespace AlviVik
{
	public partial class MeasurementsPage : ContentPage
    {
        /// <summary>
        /// Data access objects for specimens and projects, created once in the constructor and used
        /// by AddSpecimen and OnDisappearing.
        /// </summary>
        private SpecimensDataAccess specAccess;
        private ProjectsDataAccess projAccess;
        /// <summary>
        /// Shared connection state: the message event, currentProject, specCounter, lastPage and
        /// the BITS count used to scale raw samples.
        /// </summary>
        private ConnSingleton singleton = ConnSingleton.Instance; // Get the connection singleton
        /// <summary>
        /// Last formatted load and displacement strings, starting at "0". mmValS is also read by
        /// the load threshold check, so the latest "d" message gates the automatic reads.
        /// </summary>
        private string knValS = "0";
        private string kipValS = "0";
        private string mmValS = "0";
        private string inValS = "0";

        /// <summary>
        /// Set by SetSpecType to "Diametral", "Axial" or "Irregular". It is stored with the
        /// specimen and decides whether w2 must be filled.
        /// </summary>
        private string specType;
        /// <summary>
        /// The fade timer keeps repeating only while this and Settings.AutoMode are true.
        /// </summary>
        private bool shouldAnimate;
        /// <summary>
        /// True only after GetNextShadow finds every required entry filled. Load then reaching
        /// Settings.StartLoad saves the specimen.
        /// </summary>
        private bool readyToGo;
        /// <summary>
        /// Latch so crossing Settings.ReadLoad triggers one automatic read per loading. It is
        /// cleared when the force drops below ReadLoad.
        /// </summary>
        private bool threshMet;
        /// <summary>
        /// Reset on appearing and set by the first displacement message, so automatic reads wait
        /// for a fresh gap value.
        /// </summary>
        private bool gotMMVal;
        /// <summary>
        /// Blocks re-entry into SetMeasures, which both the Set button and repeated load messages
        /// can call. It is cleared after an error alert or once navigation is queued.
        /// </summary>
        private bool setPressed;
        /// <summary>
        /// Entry that the fade timer animates, set by AddShadow.
        /// </summary>
        private Entry activeEntryForShadow;


        /// <summary>
        /// Wires the type taps, the crosshead popup, the fade timer and the orientation switch.
        /// Per-visit state is set later in OnAppearing.
        /// </summary>
        public MeasurementsPage() // Constructor
		{
            InitializeComponent();

            specAccess = new SpecimensDataAccess();
            projAccess = new ProjectsDataAccess();

            ////////// Taps ////////
            typeLbl.GestureRecognizers.Add(new TapGestureRecognizer()
            {
                Command = new Command(OnTypeTapped)
            });

            // The label and the image both cycle the specimen type.
            typeImg.GestureRecognizers.Add(new TapGestureRecognizer()
            {
                Command = new Command(OnTypeTapped)
            });

            // Opens the crosshead popup without awaiting it.
            crossheadButton.Clicked += (sender, e) =>
            {
                Navigation.PushPopupAsync(new CrossheadPage());
            };

            //////// Shadow ///////
            Device.StartTimer(TimeSpan.FromSeconds(3), () => {
                // Every 3 seconds this fades the highlighted entry out over 1 s and back in over 1
                // s. Returning false ends Device.StartTimer's repetition, and the shown code
                // starts this timer only in the constructor.
                if (Settings.AutoMode && shouldAnimate)
                {
                    // The fade runs in a started task, so the timer callback returns at once
                    // instead of waiting the 2 s the animations take.
                    Task.Factory.StartNew(async () =>
                    {
                        await activeEntryForShadow.FadeTo(0,1000, Easing.Linear);
                        await activeEntryForShadow.FadeTo(1, 1000, Easing.Linear);
                    });

                    return true;
                }

                return false;
                
            });

            /////////// Orientation ///////////
            this.SizeChanged += (object sender, EventArgs e) =>
            {
                // Portrait shows the measurement grid with the navigation bar. Landscape hides
                // both and shows the logo screen.
                if (IsPortrait(this))
                {
                    NavigationPage.SetHasNavigationBar(this, true);
                    measGrid.IsVisible = true;
                    logoScreen.IsVisible = false;
                }
                else
                {
                    NavigationPage.SetHasNavigationBar(this, false);
                    measGrid.IsVisible = false;
                    logoScreen.IsVisible = true;
                }
            };

        }

        protected async override void OnAppearing() // On appearing code
        {
            // Subscribing before the two strings are sent means replies that arrive right away are
            // not missed.
            singleton.GotMessage += MessageHandler;

            await singleton.SendString("P");
            await singleton.SendString("Q");

            // Both flags start false, so no automatic read or save happens until fresh messages
            // arrive and the entries are checked again.
            gotMMVal = false;
            readyToGo = false;
            // Clears the entries and applies the type held in singleton.specCounter, which keeps
            // its value between visits.
            SetSpecType();

            if (Settings.AutoMode)
            {
                // Highlights the diameter entry as the first one to fill.
                AddShadow(diamEntry);
            }

            // "new project" is kept until the page is left, so OnDisappearing can tell a new
            // project that gets no specimen.
            if (singleton.lastPage != "new project")
                singleton.lastPage = "measurements";

        }

        protected override void OnDisappearing() // On dissapearing code
        {
            // Unsubscribing here stops hidden pages from reacting to load messages.
            singleton.GotMessage -= MessageHandler;

            // lastPage is still "new project" only if no specimen was saved, because SetMeasures
            // changes it to "measdone" first. The project is then deleted if a page titled
            // "Measurements" is still on the navigation stack.
            if (singleton.lastPage == "new project")
            {
                if (Navigation.NavigationStack.Any(x => x.Title == "Measurements"))
                {

                    Project proj = projAccess.GetProject(singleton.currentProject);
                    projAccess.DeleteProject(proj);

                    singleton.lastPage = "measurements";
                }
            }
            base.OnDisappearing();

        }

        /// <summary>
        /// Cycles specCounter 0 → 1 → 2 → 0, for example 2 + 1 = 3 wraps to 0, then re-applies the
        /// type.
        /// </summary>
        void OnTypeTapped() // Set the specimen type on tap
        {
            singleton.specCounter++;
            if (singleton.specCounter > 2)
            {
                singleton.specCounter = 0;
            }
            SetSpecType();
        }

        private void SetSpecType() // Set the specimen type
        {
            string defUnits;
            // Runs before the switch, so the entries, buttons and shadows reset on every type
            // change.
            ClearAll();

            // Settings.Units false means millimetres and true means inches. The same flag picks
            // the units shown in loadLbl and gapLbl.
            if (!Settings.Units)
            {
                defUnits = "[mm]";
            }
            else
            {
                defUnits = "[in]";
            }

            Device.BeginInvokeOnMainThread(() =>
            {
                switch (singleton.specCounter)
                {
                    // For Diametral the titles are swapped: diamEntry is labelled w1 and w1Entry
                    // is labelled D. AddSpecimen swaps the values back when specCounter is 0.
                    case 0:
                        specType = "Diametral";
                        typeLbl.Text = "Diametral>";
                        diamTitleLbl.Text = "w1" + defUnits;
                        w1TitleLbl.Text = "D" + defUnits;
                        readW2But.IsVisible = false;
                        w2Entry.IsVisible = false;
                        w2TitleLbl.IsVisible = false;
                        typeImg.Source = "diametral.png";
                        break;
                    case 1:
                        specType = "Axial";
                        typeLbl.Text = "Axial>";
                        diamTitleLbl.Text = "D" + defUnits;
                        w1TitleLbl.Text = "w1" + defUnits;
                        readW2But.IsVisible = false;
                        w2Entry.IsVisible = false;
                        w2TitleLbl.IsVisible = false;
                        typeImg.Source = "axial.png";
                        break;
                    case 2:
                        specType = "Irregular";
                        typeLbl.Text = "Irregular>";
                        diamTitleLbl.Text = "D" + defUnits;
                        w1TitleLbl.Text = "w1" + defUnits;
                        // Only Irregular shows the second width entry and its Read button.
                        readW2But.IsVisible = true;
                        w2Entry.IsVisible = true;
                        w2TitleLbl.IsVisible = true;
                        typeImg.Source = "irregular.png";
                        break;
                    // Reached only if specCounter lies outside 0–2. The labels are then left as
                    // they were.
                    default:
                        specType = "Invalid";
                        break;
                }
            });
        }

        void OnSetClicked(object sender, EventArgs e) // On set button click
        {
            SetMeasures();
        }

        void DiamTap(object sender, EventArgs e) // On tap diameter
        {
            ReadDiam();

        }

        void W1Tap(object sender, EventArgs e) // On tap width 1
        {
            ReadWidth();

        }

        void W2Tap(object sender, EventArgs e) // On tap width 2
        {
            ReadWidth2();

        }

        /// <summary>
        /// A square page, with width equal to height, counts as landscape.
        /// </summary>
        static bool IsPortrait(Page p) // See if the device orientation is set to portrait
        {
            return p.Width < p.Height;
        }

        /// <summary>
        /// Toggles the entry between captured and editable. For example, with gapLbl "3.25" an
        /// enabled entry gets "3.25" and is disabled, and the button shows "Clear". A second press
        /// empties the entry, enables it again and restores "Read".
        /// </summary>
        private async void ReadDiam() // Read Diameter
        {
            if (diamEntry.IsEnabled)
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    diamEntry.Text = gapLbl.Text;
                    readDiamBut.Text = "Clear";
                    readDiamBut.BackgroundColor = Color.Black;
                });

                // The confirmation sound plays only in auto mode, where the read may come from a
                // load threshold rather than a tap.
                if (Settings.AutoMode)
                {
                    await DependencyService.Get<ISoundProvider>().PlayAudioFileAsync("sweet-alert.wav");
                }
            }
            else
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    diamEntry.Text = "";
                    readDiamBut.Text = "Read";
                    readDiamBut.BackgroundColor = Color.FromHex("#0072C6");
                });
            }
            Device.BeginInvokeOnMainThread(() =>
            {
                // This is queued after the text update above, so GetNextShadow sees the new text
                // when it picks the next entry.
                diamEntry.IsEnabled = !diamEntry.IsEnabled;

                if (Settings.AutoMode)
                {
                    RemoveAllShadows();
                    GetNextShadow();
                }
            });
        }

        /// <summary>
        /// Same capture/clear toggle as ReadDiam, applied to w1Entry and its button.
        /// </summary>
        private async void ReadWidth() // Read Width 1
        {
            if (w1Entry.IsEnabled)
            {

                Device.BeginInvokeOnMainThread(() =>
                {
                    w1Entry.Text = gapLbl.Text;
                    readW1But.Text = "Clear";
                    readW1But.BackgroundColor = Color.Black;


                });

                if (Settings.AutoMode)
                {
                    await DependencyService.Get<ISoundProvider>().PlayAudioFileAsync("sweet-alert.wav");
                }
            }
            else
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    w1Entry.Text = "";
                    readW1But.Text = "Read";
                    readW1But.BackgroundColor = Color.FromHex("#0072C6");
                });
            }

            Device.BeginInvokeOnMainThread(() =>
            {
                w1Entry.IsEnabled = !w1Entry.IsEnabled;

                if (Settings.AutoMode)
                {
                    RemoveAllShadows();
                    GetNextShadow();
                }
            });
        }

        /// <summary>
        /// Same capture/clear toggle as ReadDiam, applied to w2Entry, which is visible only for
        /// Irregular specimens.
        /// </summary>
        private async void ReadWidth2() // Read Width 2
        {
            if (w2Entry.IsEnabled)
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    w2Entry.Text = gapLbl.Text;
                    readW2But.Text = "Clear";
                    readW2But.BackgroundColor = Color.Black;
                });

                if (Settings.AutoMode)
                {
                    await DependencyService.Get<ISoundProvider>().PlayAudioFileAsync("sweet-alert.wav");
                }
            }
            else
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    w2Entry.Text = "";
                    readW2But.Text = "Read";
                    readW2But.BackgroundColor = Color.FromHex("#0072C6");
                });
            }
            Device.BeginInvokeOnMainThread(() =>
            {
                w2Entry.IsEnabled = !w2Entry.IsEnabled;

                if (Settings.AutoMode)
                {
                    RemoveAllShadows();
                    GetNextShadow();
                }
            });
        }

        /// <summary>
        /// Needs non-blank diameter and w1 entries, and a non-blank w2 only for Irregular. Any
        /// other case shows the alert and releases setPressed.
        /// </summary>
        private async void SetMeasures() // Set dimensions method
        {
            if (setPressed == false)
            {
                setPressed = true;
                if (!(string.IsNullOrWhiteSpace(diamEntry.Text) || string.IsNullOrWhiteSpace(w1Entry.Text)))
                {
                    if ((!string.IsNullOrWhiteSpace(w2Entry.Text)) || !(specType == "Irregular"))
                    {
                        // Set before saving, so the OnDisappearing caused by pushing ProjectPage
                        // does not delete the project.
                        singleton.lastPage = "measdone";

                        bool added = await AddSpecimen();

                        if (added)
                        {
                            // Unsubscribes before navigating, so load messages still arriving
                            // cannot trigger another save from this page.
                            singleton.GotMessage -= MessageHandler;


                            Device.BeginInvokeOnMainThread(() =>
                            {
                                Navigation.PushAsync(new ProjectPage());

                                // Released only inside the queued navigation, so a second call
                                // cannot slip in between saving and pushing.
                                setPressed = false;

                                if (Settings.AutoMode)
                                {
                                    DependencyService.Get<ISoundProvider>().PlayAudioFileAsync("pleasant-done.wav");
                                }

                            });
                                      
                        }

                    
                }
                else
                {
                    await DisplayAlert("Error", "Dimensions cannot be equal to zero; please check that the measurements are correct", "Ok");
                    setPressed = false;
                }

                }
                else
                {
                    await DisplayAlert("Error", "Dimensions cannot be equal to zero; please check that the measurements are correct", "Ok");
                    setPressed = false;
                }
            }
        }

        /// <summary>
        /// Marks the entry as the next one to fill and makes it the fade timer's target. Opacity is
        /// reset to 1 in case a fade was half done.
        /// </summary>
        private void AddShadow(Entry entry)
        {

            Device.BeginInvokeOnMainThread(() =>
            {
                entry.Opacity = 1;
                activeEntryForShadow = entry;
                entry.BackgroundColor = Color.LightSteelBlue;
                shouldAnimate = true;
            });
        }


        /// <summary>
        /// Clears shouldAnimate, so the fade timer stops at its next tick unless AddShadow turns it
        /// back on first.
        /// </summary>
        void RemoveShadow(Entry entry)
        {

            Device.BeginInvokeOnMainThread(() =>
            {
                shouldAnimate = false;
                entry.BackgroundColor = Color.Transparent;
                entry.Opacity = 1;
            });
        }

        private void RemoveAllShadows()
        {
            // Any change to the entries invalidates the ready state until GetNextShadow checks
            // again.
            readyToGo = false;
            RemoveShadow(diamEntry);
            RemoveShadow(w1Entry);
            RemoveShadow(w2Entry);
        }

        /// <summary>
        /// Resets all three entries to empty, editable and "Read", then removes every highlight.
        /// </summary>
        private void ClearAll()
        {
            RemoveAllShadows();
            Device.BeginInvokeOnMainThread(() =>
            {
                diamEntry.IsEnabled = true;
                diamEntry.Text = "";
                readDiamBut.Text = "Read";
                readDiamBut.BackgroundColor = Color.FromHex("#0072C6");

                w1Entry.IsEnabled = true;
                w1Entry.Text = "";
                readW1But.Text = "Read";
                readW1But.BackgroundColor = Color.FromHex("#0072C6");

                w2Entry.IsEnabled = true;
                w2Entry.Text = "";
                readW2But.Text = "Read";
                readW2But.BackgroundColor = Color.FromHex("#0072C6");

                // The next entry to fill is looked for once the texts above are cleared.
                if (Settings.AutoMode)
                {
                    // In auto mode this always picks diamEntry, because every text was emptied
                    // just above.
                    GetNextShadow();
                }
            });

        }

        /// <summary>
        /// Checks the entries in the order diameter, then w1, then w2 (Irregular only), and
        /// highlights the first blank one. For example, an Axial specimen with diameter "12.0" and
        /// an empty w1 gets w1 highlighted. When nothing is blank, no entry is highlighted and
        /// readyToGo becomes true.
        /// </summary>
        private void GetNextShadow()
        {
            readyToGo = false;
            if (string.IsNullOrWhiteSpace(diamEntry.Text))
            {
                AddShadow(diamEntry);
            }
            else if (string.IsNullOrWhiteSpace(w1Entry.Text))
            {
                AddShadow(w1Entry);
            }
            else
            {
                if (specType == "Irregular")
                {
                    if (string.IsNullOrWhiteSpace(w2Entry.Text))
                    {
                        AddShadow(w2Entry);
                    }
                    else
                    {
                        readyToGo = true;
                    }
                }
                else
                {
                    readyToGo = true;
                }
            }
        }

        private async Task<bool> AddSpecimen() // Add specimen method
        {

            // The specimen number is the project's specimen count plus one, so an empty list gives
            // 1.
            Project proj = projAccess.GetProject(singleton.currentProject);
            int nextSpecCount = 0;
            try
            {
                // Count() throws ArgumentNullException when Specimens is null. The number then
                // stays 0 and a new list is created further down.
                nextSpecCount = 1 + proj.Specimens.Count();
            }
            catch (System.ArgumentNullException)
            {
                
            }

            double diam;
            double w1;
            double w2;

            // For Diametral the values are swapped back: the entry titled D (w1Entry) holds the
            // diameter and the entry titled w1 (diamEntry) holds the width.
            if (singleton.specCounter == 0)
            {
                if (string.IsNullOrWhiteSpace(diamEntry.Text))
                {
                    w1 = 0;
                }
                else
                {
                    w1 = Convert.ToDouble(diamEntry.Text);
                }
                if (string.IsNullOrWhiteSpace(w1Entry.Text))
                {
                    diam = 0;
                }
                else
                {
                    diam = Convert.ToDouble(w1Entry.Text);
                }
            }
            else
            {
                if (string.IsNullOrWhiteSpace(diamEntry.Text))
                {
                    diam = 0;
                }
                else
                {
                    diam = Convert.ToDouble(diamEntry.Text);
                }
                if (string.IsNullOrWhiteSpace(w1Entry.Text))
                {
                    w1 = 0;
                }
                else
                {
                    w1 = Convert.ToDouble(w1Entry.Text);
                }
            }

            if (string.IsNullOrWhiteSpace(w2Entry.Text))
            {
                w2 = 0;
            }
            else
            {
                w2 = Convert.ToDouble(w2Entry.Text);
            }

            // Inch entries are converted to millimetres, so stored dimensions are always in mm.
            // For example, 2.000 in becomes 50.8.
            if (Settings.Units)
            {
                w1 *= 25.4;
                w2 *= 25.4;
                diam *= 25.4;
            }

            // Only the number, dimensions, type and project id come from this page. The remaining
            // numeric arguments are passed as zero.
            specAccess.AddNewSpecimen(nextSpecCount, diam, w1, w2, 0, 0, 0, 0, specType, 0, 0, singleton.currentProject);

            // Takes the newly added specimen as the last item in specAccess.Specimens before
            // saving it and attaching it to the project.
            Specimen sp = specAccess.Specimens.Last();

            specAccess.SaveSpecimen(sp);

            if (nextSpecCount == 0)
            {
                proj.Specimens = new List<Specimen>() { sp };
            }
            else
            {
                proj.Specimens.Add(sp);
            }

            projAccess.UpdateProject(proj);

            // Always returns true when it completes.
            return true;
        }

        /// <summary>
        /// The first character is the message type and the rest is the raw value. A one-character
        /// message is read with the value 0.
        /// </summary>
        private void MessageHandler(string PLTmessage) // LORVOFEN message handler
        {

            // Declaring working bits
            string messageType = "0";
            string messageValue = "0";

            // Splitting the message
            if (PLTmessage.Length > 1)
            {
                messageType = PLTmessage.Substring(0, 1);
                messageValue = PLTmessage.Substring(1);
            }
            else
            {
                messageType = PLTmessage;
                messageValue = "0";
            }

            // Dimensions used for calculations
            double AD_Sample = Convert.ToDouble(messageValue) * 5 / Math.Pow(2, singleton.BITS);

            // If it is a load message
            if (messageType == "l")
            {
                // Get the force
                double forceSampleKN = Settings.loadConst + Settings.loadLin * AD_Sample + Settings.loadQuad * Math.Pow(AD_Sample, 2) + Settings.loadCubic * Math.Pow(AD_Sample, 3);

                // Convert
                double forceSampleKip = forceSampleKN / 4.4482;

                // Output the values in their appropriate units
                if (forceSampleKN < 0)
                {
                    // Negative calibrated force is shown as zero, but the raw forceSampleKN is
                    // still used for the threshold checks below.
                    knValS = "0";
                    kipValS = "0";
                }
                else
                {

                    knValS = forceSampleKN.ToString("F2");
                    kipValS = forceSampleKip.ToString("F2");
                }

                if (!Settings.Units)
                {
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        loadLbl.Text = knValS;
                    });
                }
                else
                {
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        loadLbl.Text = kipValS;
                    });
                }

                // Check for "starting load" threshold
                if (forceSampleKN >= Settings.StartLoad && readyToGo){
                    SetMeasures();
                }

                // Check for autogathering threshold
                if (forceSampleKN >= Settings.ReadLoad && Settings.AutoMode && !threshMet && gotMMVal)
                {
                    threshMet = true;
                    if (Convert.ToDouble(mmValS) < .1)
                    {
                        DisplayAlert("Error", "Threshold met with no deformation, please remove load and retry", "Ok");
                    }
                    else
                    {

                        // Fills the same entry GetNextShadow would highlight. Once every required
                        // entry is filled, it saves instead.
                        if (string.IsNullOrWhiteSpace(diamEntry.Text))
                        {
                            ReadDiam();
                        }
                        else if (string.IsNullOrWhiteSpace(w1Entry.Text))
                        {
                            ReadWidth();
                        }
                        else
                        {
                            if (specType == "Irregular")
                            {
                                if (string.IsNullOrWhiteSpace(w2Entry.Text))
                                {
                                    ReadWidth2();
                                }
                                else
                                {
                                    SetMeasures();
                                }
                            }
                            else
                            {
                                SetMeasures();
                            }
                        }

                    }
                }

                // Re-arms the latch once the load falls below ReadLoad, so the next loading can
                // trigger another read.
                if (forceSampleKN < Settings.ReadLoad)
                {
                    threshMet = false;
                }

            }

            // If it is a displacement message
            else if (messageType == "d")
            {
                // Applies the cubic displacement calibration and adds Settings.CrossheadPosition,
                // converted from inches to mm. For example, a crosshead position of 0.5 adds 12.7
                // mm.
                double dispSample_mm = Settings.dispConst + Settings.dispLin * AD_Sample + Settings.dispQuad * Math.Pow(AD_Sample, 2) + Settings.dispCubic * Math.Pow(AD_Sample, 3) + (25.4 * Settings.CrossheadPosition);
                double dispSample_in = dispSample_mm / 25.4;

                // Millimetres are shown with two decimals and inches with three. For example, 12.7
                // mm is shown as "12.70" and "0.500".
                mmValS = dispSample_mm.ToString("F2");
                inValS = dispSample_in.ToString("F3");

                if (!Settings.Units)
                {
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        gapLbl.Text = mmValS;
                    });
                }
                else
                {
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        gapLbl.Text = inValS;
                    });
                }

                // From now on the load threshold check may trigger automatic reads.
                gotMMVal = true;
            }

        }
    }
}
