// Stand-in for the Rg.Plugins.Popup package (not served here): a popup page is a page shown above the
// navigation stack. Pushing and popping it here keeps the stack, which the host (the Android stand-in)
// shows; its Navigation reaches the app's navigation.
using System.Collections.Generic;
using System.Threading.Tasks;
using Rg.Plugins.Popup.Pages;
using Rg.Plugins.Popup.Services;
using Xamarin.Forms;

namespace Rg.Plugins.Popup.Pages
{
    public class PopupPage : ContentPage
    {
        /// <summary>Whether a tap on the background closes the popup; the app's popups override it (no background is tapped here).</summary>
        protected virtual bool OnBackgroundClicked() => true;
    }
}

namespace Rg.Plugins.Popup.Services
{
    public static class PopupNavigation
    {
        static readonly List<PopupPage> stack = new List<PopupPage>();
        public static IReadOnlyList<PopupPage> PopupStack => stack;

        public static Task PushAsync(PopupPage page)
        {
            // Parented to the app's root page, so the popup's Navigation pushes onto the app's stack.
            page.Parent = Application.Current?.MainPage;
            stack.Add(page);
            return Task.CompletedTask;
        }

        public static Task PopAsync()
        {
            if (stack.Count > 0)
                stack.RemoveAt(stack.Count - 1);
            return Task.CompletedTask;
        }

        /// <summary>Forgets every popup, for a host that starts the app anew.</summary>
        public static void Clear() => stack.Clear();
    }
}

namespace Rg.Plugins.Popup.Extensions
{
    public static class NavigationExtension
    {
        public static Task PushPopupAsync(this INavigation navigation, PopupPage page, bool animate = true) => PopupNavigation.PushAsync(page);

        public static Task PopPopupAsync(this INavigation navigation, bool animate = true) => PopupNavigation.PopAsync();
    }
}
