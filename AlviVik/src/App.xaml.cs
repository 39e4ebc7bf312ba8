/*
 * Chooses the start page from the stored serial number: with none, the first-connection screen is
 * shown; otherwise the main screen is shown. Setting IncomingFile rebuilds the page by the same
 * test, passing true, and on the main screen also the file. Each branch wraps the page in a
 * NavigationPage and puts the Windows toolbar at the bottom.
 */
using System;

using Xamarin.Forms;
using Xamarin.Forms.PlatformConfiguration;
using Xamarin.Forms.PlatformConfiguration.WindowsSpecific;
using Xamarin.Forms.Xaml;
using AlviVik.Helpers;

[assembly: XamlCompilation(XamlCompilationOptions.Compile)]
namespace AlviVik
{
    public class App : Xamarin.Forms.Application
    {
        private IncomingFile _incomingFile;
        public IncomingFile IncomingFile
        {
            get => _incomingFile;
            // The field is stored first, because the main screen is built from it in the same
            // call.
            set
            {
                _incomingFile = value;
                if (String.IsNullOrWhiteSpace(Settings.SerialNumber))
                {
                    MainPage = new NavigationPage(new FirstConnectionScreen(true));
                }
                else
                {
                    MainPage = new NavigationPage(new MainScreen(true, _incomingFile));
                }
                MainPage.On<Windows>().SetToolbarPlacement(ToolbarPlacement.Bottom);
            }
        }

        /// <summary>
        /// The constructor passes false and no file.
        /// </summary>
        public App()
        {
            if (String.IsNullOrWhiteSpace(Settings.SerialNumber))
            {
                MainPage = new NavigationPage(new FirstConnectionScreen(false));
            }
            else
            {
                MainPage = new NavigationPage(new MainScreen(false, null));
            }
            MainPage.On<Windows>().SetToolbarPlacement(ToolbarPlacement.Bottom);
        }

        protected override void OnStart()
        {
        }

        protected override void OnSleep()
        {
        }

        protected override void OnResume()
        {
        }
    }
}
