/*
 * Shows, edits and sends sixteen calibration polynomial coefficients: constant, linear, quadratic
 * and cubic terms for load, gap, reference load and reference gap. The values are kept metric in
 * Settings. Entries show them converted to kip and inch when Settings.Units is true, and saving
 * converts them back. Three buttons record a tag in the shared ConnSingleton and open
 * TwoStepCalPage. The Set handler saves every entry into Settings, sends the load and gap terms to
 * the device over that connection, and then returns to the navigation root.
 */
using System;
using System.Globalization;
using System.Threading.Tasks;
using Acr.UserDialogs;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using AlviVik.Helpers;
using Plugin.Settings.Abstractions;
using Plugin.Settings;

namespace AlviVik
{
    public partial class CalibrationHub : ContentPage
    {
        /// <summary>
        /// The shared connection instance carries both the lastPage tag written by the buttons and
        /// the strings sent by SaveFactors.
        /// </summary>
        private ConnSingleton singleton = ConnSingleton.Instance;

        public CalibrationHub()
        {
            InitializeComponent();
            // GetFactors and ChangeTitles write into named controls, so they must run after
            // InitializeComponent has created them.
            GetFactors();
            ChangeTitles();

            CalLoadButton.Clicked += (sender, e) =>
            {
                // The three handlers differ only in this tag. Each handler writes it before
                // pushing the page, so it is already set when TwoStepCalPage is constructed.
                singleton.lastPage = "CalLoad";
                Navigation.PushAsync(new TwoStepCalPage());
            };

            CalDispButton.Clicked += (sender, e) =>
            {
                singleton.lastPage = "CalDisp";
                Navigation.PushAsync(new TwoStepCalPage());
            };

            CalPVelButton.Clicked += (sender, e) =>
            {
                singleton.lastPage = "CalPVel";
                Navigation.PushAsync(new TwoStepCalPage());
            };
        }

        /// <summary>
        /// The loading dialog stays up across all sixteen awaited sends. The page pops to the root
        /// only after the last send has finished.
        /// </summary>
        protected async void OnSetClick(object sender, EventArgs e)
        {
            UserDialogs.Instance.ShowLoading("Sending Factors...");
            await SaveFactors();
            UserDialogs.Instance.HideLoading();
            await Navigation.PopToRootAsync();
        }

        /// <summary>
        /// Shared by every +/- button; it relies on the Entry being the third child of the button's
        /// Grid, as each cell in the XAML is laid out. The sign changes and every digit stays; text
        /// that is not a number is left as it is.
        /// </summary>
        protected void PlusMinus(object sender, EventArgs e)
        {
            Button buttonClicked = (Button)sender;
            Grid parent = (Grid)buttonClicked.Parent;
            Entry pmEntry = (Entry)parent.Children[2];

            // Parsing and ToString both use the current culture, so the text keeps its decimal
            // separator. For example, "2.5" becomes "-2.5", and pressing again gives "2.5".
            if (double.TryParse(pmEntry.Text, out double value))
                pmEntry.Text = (value * -1).ToString();
        }

        private void ChangeTitles()
        {
            // Units false means metric (kN, mm) and true means imperial (kip, in). Sections 0 to 3
            // are titled in the order load, gap, reference load, reference gap, so the XAML table
            // must keep that section order.
            if (Settings.Units == false)
            {
                factorTable.Root[0].Title = "Load Polynomial Coefficients [kN]";
                factorTable.Root[1].Title = "Gap Polynomial Coefficients [mm]";
                factorTable.Root[2].Title = "Reference Load Polynomial Coefficients [kN]";
                factorTable.Root[3].Title = "Reference Gap Polynomial Coefficients [mm]";
            }
            else
            {
                factorTable.Root[0].Title = "Load Polynomial Coefficients [kip]";
                factorTable.Root[1].Title = "Gap Polynomial Coefficients [in]";
                factorTable.Root[2].Title = "Reference Load Polynomial Coefficients [kip]";
                factorTable.Root[3].Title = "Reference Gap Polynomial Coefficients [in]";
            }
        }

        /// <summary>
        /// Shows each coefficient to at least 3 (inches: 4) decimals and up to 9, so that Set, which
        /// reads the texts back, keeps small and unedited coefficients.
        /// </summary>
        private void GetFactors()
        {
            if (Settings.Units == false)
            {
                // The format rounds to at most nine decimals and pads to three. For example, 2
                // shows as "2.000" and 1.23456789012 shows as "1.23456789".
                loadConst.Text = Settings.loadConst.ToString("0.000######");
                loadLin.Text = Settings.loadLin.ToString("0.000######");
                loadQuad.Text = Settings.loadQuad.ToString("0.000######");
                loadCub.Text = Settings.loadCubic.ToString("0.000######");

                dispConst.Text = Settings.dispConst.ToString("0.000######");
                dispLin.Text = Settings.dispLin.ToString("0.000######");
                dispQuad.Text = Settings.dispQuad.ToString("0.000######");
                dispCub.Text = Settings.dispCubic.ToString("0.000######");

                refLoadConst.Text = Settings.refLoadConst.ToString("0.000######");
                refLoadLin.Text = Settings.refLoadLin.ToString("0.000######");
                refLoadQuad.Text = Settings.refLoadQuad.ToString("0.000######");
                refLoadCub.Text = Settings.refLoadCubic.ToString("0.000######");

                refDispConst.Text = Settings.refDispConst.ToString("0.000######");
                refDispLin.Text = Settings.refDispLin.ToString("0.000######");
                refDispQuad.Text = Settings.refDispQuad.ToString("0.000######");
                refDispCub.Text = Settings.refDispCubic.ToString("0.000######");
            }
            else
            {
                // Stored load values are kN; dividing by 4.44822162 shows kip, e.g. 44.4822162 kN
                // shows as 10.000.
                loadConst.Text = (Settings.loadConst/4.44822162).ToString("0.000######");
                loadLin.Text = (Settings.loadLin / 4.44822162).ToString("0.000######");
                loadQuad.Text = (Settings.loadQuad / 4.44822162).ToString("0.000######");
                loadCub.Text = (Settings.loadCubic / 4.44822162).ToString("0.000######");

                // Stored gap values are mm; dividing by 25.4 shows inches to at least four places,
                // e.g. 12.7 mm shows as 0.5000.
                dispConst.Text = (Settings.dispConst / 25.4).ToString("0.0000#####");
                dispLin.Text = (Settings.dispLin / 25.4).ToString("0.0000#####");
                dispQuad.Text = (Settings.dispQuad / 25.4).ToString("0.0000#####");
                dispCub.Text = (Settings.dispCubic / 25.4).ToString("0.0000#####");

                refLoadConst.Text = (Settings.refLoadConst / 4.44822162).ToString("0.000######");
                refLoadLin.Text = (Settings.refLoadLin / 4.44822162).ToString("0.000######");
                refLoadQuad.Text = (Settings.refLoadQuad / 4.44822162).ToString("0.000######");
                refLoadCub.Text = (Settings.refLoadCubic / 4.44822162).ToString("0.000######");

                refDispConst.Text = (Settings.refDispConst / 25.4).ToString("0.0000#####");
                refDispLin.Text = (Settings.refDispLin / 25.4).ToString("0.0000#####");
                refDispQuad.Text = (Settings.refDispQuad / 25.4).ToString("0.0000#####");
                refDispCub.Text = (Settings.refDispCubic/ 25.4).ToString("0.0000#####");
            }
        }

        /// <summary>
        /// Reads all sixteen entries, stores them in Settings as metric values, then sends eight of
        /// them. It always returns true.
        /// </summary>
        private async Task<bool> SaveFactors()
        {
            double clv;
            double llv;
            double qlv;
            double olv;

            double crlv;
            double rllv;
            double qrlv;
            double orlv;

            double cdv;
            double ldv;
            double qdv;
            double dv;

            double crdv;
            double rldv;
            double qrdv;
            double ordv;

            // TryParse uses the current culture and sets the out value to 0 on failure. An empty
            // or non-numeric entry is therefore saved as 0.
            double.TryParse(loadConst.Text, out clv);
            double.TryParse(loadLin.Text, out llv);
            double.TryParse(loadQuad.Text, out qlv);
            double.TryParse(loadCub.Text, out olv);

            double.TryParse(refLoadConst.Text, out crlv);
            double.TryParse(refLoadLin.Text, out rllv);
            double.TryParse(refLoadQuad.Text, out qrlv);
            double.TryParse(refLoadCub.Text, out orlv);

            double.TryParse(dispConst.Text, out cdv);
            double.TryParse(dispLin.Text, out ldv);
            double.TryParse(dispQuad.Text, out qdv);
            double.TryParse(dispCub.Text, out dv);

            double.TryParse(refDispConst.Text, out crdv);
            double.TryParse(refDispLin.Text, out rldv);
            double.TryParse(refDispQuad.Text, out qrdv);
            double.TryParse(refDispCub.Text, out ordv);

            // Metric entries are stored as typed. Imperial entries are multiplied back, so 10 kip
            // becomes 44.4822162 kN and 0.5 in becomes 12.7 mm. Digits beyond those shown by
            // GetFactors are lost on this round trip.
            if (Settings.Units == false)
            {
                Settings.loadConst = clv;
                Settings.loadLin = llv;
                Settings.loadQuad = qlv;
                Settings.loadCubic = olv;

                Settings.refLoadConst = crlv;
                Settings.refLoadLin = rllv;
                Settings.refLoadQuad = qrlv;
                Settings.refLoadCubic = orlv;

                Settings.dispConst = cdv;
                Settings.dispLin = ldv;
                Settings.dispQuad = qdv;
                Settings.dispCubic = dv;

                Settings.refDispConst = crdv;
                Settings.refDispLin = rldv;
                Settings.refDispQuad = qrdv;
                Settings.refDispCubic = ordv;

            }
            else
            {
                Settings.loadConst = clv * 4.44822162;
                Settings.loadLin = llv * 4.44822162;
                Settings.loadQuad = qlv * 4.44822162;
                Settings.loadCubic = olv * 4.44822162;

                Settings.refLoadConst = crlv * 4.44822162;
                Settings.refLoadLin = rllv* 4.44822162;
                Settings.refLoadQuad = qrlv * 4.44822162;
                Settings.refLoadCubic = orlv * 4.44822162;

                Settings.dispConst = cdv * 25.4;
                Settings.dispLin = ldv * 25.4;
                Settings.dispQuad = qdv * 25.4;
                Settings.dispCubic = dv * 25.4;

                Settings.refDispConst = crdv * 25.4;
                Settings.refDispLin = rldv * 25.4;
                Settings.refDispQuad = qrdv * 25.4;
                Settings.refDispCubic = ordv * 25.4;
            }

            // Each coefficient goes out as two awaited writes. The first is "T ". The second is a
            // line of a letter (L for load, D for gap), a term index (0 constant to 3 cubic) and
            // the value. For example, loadLin = 1.25 sends "T " then "L11.25\n". Awaiting each
            // write keeps the device receiving them in this order. The reference coefficients are
            // stored in Settings but not sent.
            await singleton.SendString("T ");
            // Values are sent in metric whatever unit is on screen, with a decimal point whatever
            // the phone's culture.
            await singleton.SendString("L0" + Settings.loadConst.ToString(CultureInfo.InvariantCulture) + "\n");

            await singleton.SendString("T ");
            await singleton.SendString("L1" + Settings.loadLin.ToString(CultureInfo.InvariantCulture) + "\n");

            await singleton.SendString("T ");
            await singleton.SendString("L2" + Settings.loadQuad.ToString(CultureInfo.InvariantCulture) + "\n");

            await singleton.SendString("T ");
            await singleton.SendString("L3" + Settings.loadCubic.ToString(CultureInfo.InvariantCulture) + "\n");

            await singleton.SendString("T ");
            await singleton.SendString("D0" + Settings.dispConst.ToString(CultureInfo.InvariantCulture) + "\n");

            await singleton.SendString("T ");
            await singleton.SendString("D1" + Settings.dispLin.ToString(CultureInfo.InvariantCulture) + "\n");

            await singleton.SendString("T ");
            await singleton.SendString("D2" + Settings.dispQuad.ToString(CultureInfo.InvariantCulture) + "\n");

            await singleton.SendString("T ");
            await singleton.SendString("D3" + Settings.dispCubic.ToString(CultureInfo.InvariantCulture) + "\n");

            // OnSetClick awaits this result but does not check it.
            return true;
        }
    }
}
