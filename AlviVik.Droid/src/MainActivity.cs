// The activity Android starts: it sets up Forms, loads the app and hands it a file it was started to view.
using System.IO;
using Android.App;
using Android.Content;
using Android.OS;
using AlviVik.Helpers;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;

// The platform services that the shared code gets from DependencyService.
[assembly: Dependency(typeof(AlviVik.Droid.SaveDialog_Android))]
[assembly: Dependency(typeof(AlviVik.Droid.SendEmailService))]
[assembly: Dependency(typeof(AlviVik.Droid.DatabaseConnection_Android))]
[assembly: Dependency(typeof(AlviVik.Droid.SoundProvider_Android))]

namespace AlviVik.Droid
{
    [Activity(Name = "com.EVNOTRA.LORVOFEN.MainActivity", Label = "AlviVik")]
    public class MainActivity : FormsAppCompatActivity
    {
        protected override void OnCreate(Bundle bundle)
        {
            base.OnCreate(bundle);
            Forms.Init(this, bundle);
            var app = new App();
            LoadApplication(app);

            if (Intent.Action == Intent.ActionView && Intent.Data != null)
            {
                app.IncomingFile = new IncomingFile
                {
                    Name = Intent.Data.LastPathSegment,
                    Content = File.ReadAllText(Intent.Data.Path)
                };
            }
        }
    }
}
