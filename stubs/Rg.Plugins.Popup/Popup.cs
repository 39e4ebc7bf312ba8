// Stand-in for the Rg.Plugins.Popup package (not served here): a popup page is a page shown above the
// navigation stack. Pushing and popping it here keeps the stack and tells the host (the Android
// stand-in), which makes it appear and disappear; its Navigation reaches the app's navigation.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Rg.Plugins.Popup.Pages;
using Rg.Plugins.Popup.Services;
using Xamarin.Forms;

namespace Rg.Plugins.Popup.Pages
{
    public class PopupPage : ContentPage
    {
        /// <summary>A tap on the background closes the popup unless this returns false.</summary>
        protected virtual bool OnBackgroundClicked() => true;

        public async Task SendBackgroundClicked()
        {
            if (OnBackgroundClicked())
                await PopupNavigation.PopAsync();
        }
    }
}

namespace Rg.Plugins.Popup.Services
{
    public static class PopupNavigation
    {
        static readonly List<PopupPage> stack = new List<PopupPage>();
        public static IReadOnlyList<PopupPage> PopupStack => stack;

        /// <summary>Raised after a popup is put on top (Pushed) or taken off (Popped), for the host.</summary>
        public static event EventHandler<PopupPage> Pushed, Popped;

        public static Task PushAsync(PopupPage page)
        {
            // Parented to the app's root page, so the popup's Navigation pushes onto the app's stack.
            page.Parent = Application.Current?.MainPage;
            stack.Add(page);
            Pushed?.Invoke(null, page);
            return Task.CompletedTask;
        }

        public static Task PopAsync()
        {
            if (stack.Count == 0)
                return Task.CompletedTask;
            var page = stack[stack.Count - 1];
            stack.RemoveAt(stack.Count - 1);
            Popped?.Invoke(null, page);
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
