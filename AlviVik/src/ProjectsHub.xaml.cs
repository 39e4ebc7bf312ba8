/*
 * Tabbed page whose tabs come from its compiled XAML; the code only loads that markup and keeps
 * the base appearing behaviour.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Acr.UserDialogs;

namespace AlviVik
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ProjectsHub : TabbedPage
    {
        public ProjectsHub()
        {
            InitializeComponent();
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
        }
    }


}
