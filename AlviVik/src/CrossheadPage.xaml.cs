using System;
using System.Threading.Tasks;
using Rg.Plugins.Popup.Pages;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Rg.Plugins.Popup.Extensions;

namespace AlviVik
{
    public partial class CrossheadPage : PopupPage
    {
        bool fading = false;



        public CrossheadPage()
        {
            InitializeComponent();
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();

            changeImage();
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();
        }

        protected virtual Task OnAppearingAnimationEnd()
        {
            return Content.FadeTo(0.5, 250);
        }

        protected virtual Task OnDisappearingAnimationBegin()
        {
            return Content.FadeTo(1, 250);
        }

        protected override bool OnBackButtonPressed()
        {
            // Return true if you don't want to close this popup page when a back button is pressed
            return true;
        }

        /// <summary>
        /// Returning false keeps the popup open when its background is tapped.
        /// </summary>
        protected override bool OnBackgroundClicked()
        {
            return false;
            // Return false if you don't want to close this popup page when a background of the popup page is clicked
        }

        private async void PressedDone(object sender, EventArgs e)
        {
            await Navigation.PopPopupAsync();
        }

        /// <summary>
        /// Each tap moves the position through 0 to 5 and then wraps back to 0.
        /// </summary>
        private void OnImageTapped(object sender, EventArgs e)
        {
            // A tap during the fade is dropped, so the position and the picture stay together.
            if (fading)
                return;

            if(Helpers.Settings.CrossheadPosition < 5)
            {
                Helpers.Settings.CrossheadPosition = Helpers.Settings.CrossheadPosition + 1;
            }
            else
            {
                Helpers.Settings.CrossheadPosition = 0;
            }

            changeImage();

        }

        /// <summary>
        /// The fading flag marks the 400 ms fade, during which OnImageTapped drops taps. Positions 0
        /// to 5 run from the bottom hole up to the top hole.
        /// </summary>
        async void changeImage()
        {
            if(!fading)
            {
                fading = true;
                await crossImage.FadeTo(0, 200);
                switch (Helpers.Settings.CrossheadPosition)
                {
                    case 0:
                        crossImage.Source = "bottomhole.PNG";

                        break;
                    case 1:
                        crossImage.Source = "fifthhole.PNG";

                        break;
                    case 2:
                        crossImage.Source = "fourthhole.PNG";

                        break;
                    case 3:
                        crossImage.Source = "thirdhole.PNG";

                        break;
                    case 4:
                        crossImage.Source = "secondhole.PNG";

                        break;
                    case 5:
                        crossImage.Source = "tophole.PNG";

                        break;
                    default:
                        break;
                }
                await crossImage.FadeTo(1, 200);
                fading = false;
            }

        }


    }
}
