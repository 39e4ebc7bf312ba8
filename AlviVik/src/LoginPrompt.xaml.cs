using System;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Rg.Plugins.Popup.Extensions;
using Rg.Plugins.Popup.Pages;
using Rg.Plugins.Popup.Services;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace AlviVik
{
	public partial class LoginPrompt : PopupPage
	{
        // The app holds only a salted PBKDF2 hash of the password, so the password cannot be read
        // from it.
        static readonly byte[] passwordSalt = Convert.FromBase64String("wvezrmeTSB7zFfKLl5hU8g==");
        const string passwordHash = "swnrHWS6+vG6zE0FOluKnTJZX45OwaWGV2R6aXApr3U=";

		public LoginPrompt ()
		{
			InitializeComponent ();

            // Pressing Enter in the entry runs the same check as the Accept button.
            passEntry.Completed += (sender, e) => passVerification();
		}

        protected override void OnAppearing()
        {
            base.OnAppearing();
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();
        }


        protected new virtual Task OnAppearingAnimationEnd()
        {
            return Content.FadeTo(0.5, 250);
        }

        protected new virtual Task OnDisappearingAnimationBegin()
        {
            return Content.FadeTo(1, 250);
        }


        /// <summary>
        /// Returning true keeps the popup open when the back button is pressed.
        /// </summary>
        protected override bool OnBackButtonPressed()
        {
            // Return true if you don't want to close this popup page when a back button is pressed

            return true;
        }

        // Invoked when background is clicked
        protected override bool OnBackgroundClicked()
        {
            // Return false if you don't want to close this popup page when a background of the popup page is clicked
            return base.OnBackgroundClicked();
        }

        // Invoked when the accept button is tapped
        private void OnAcceptTapped(object sender, EventArgs e)
        {
            passVerification();
        }

        // Invoked when the cancel button is tapped
        private void OnCancelTapped(object sender, EventArgs e)
        {
            // Closes only this popup; the page underneath stays as it was.
            Navigation.PopPopupAsync();
        }

        private void passVerification() {
            // On a match the popup closes before the calibration page is pushed; on a mismatch the
            // entry is emptied so the user can try again.
            if (IsPassword(passEntry.Text))
            {
                Navigation.PopPopupAsync();
                Navigation.PushAsync(new CalibrationHub());
            }
            else
            {
                DisplayAlert("Error", "Wrong Password", "Ok");
                passEntry.Text = "";
            }
        }

        static bool IsPassword(string text)
        {
            using (var kdf = new Rfc2898DeriveBytes(text ?? "", passwordSalt, 10000))
                return Convert.ToBase64String(kdf.GetBytes(32)) == passwordHash;
        }
	}
}
