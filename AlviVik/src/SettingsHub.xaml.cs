/*
 * Tabbed page that only loads its compiled XAML markup, which defines its tabs.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace AlviVik
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SettingsHub : TabbedPage
    {
        public SettingsHub()
        {
            InitializeComponent();
        }
    }
}
