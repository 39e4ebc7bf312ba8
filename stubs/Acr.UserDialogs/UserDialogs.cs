// Stand-in for the Acr.UserDialogs package (not served here): the types the app calls and a settable
// Instance. What shows the dialogs is the Android stand-in's presenter, which sets Instance.
using System;
using System.Drawing;
using System.Threading.Tasks;

namespace Acr.UserDialogs
{
    public interface IUserDialogs
    {
        void ShowLoading(string title = null);
        void HideLoading();
        IDisposable Alert(string message, string title = null, string okText = null);
        IDisposable Toast(ToastConfig config);
        Task<PromptResult> PromptAsync(PromptConfig config);
    }

    public static class UserDialogs
    {
        /// <summary>
        /// Nothing in this stub sets Instance, so it reads null until something assigns it;
        /// Acr.UserDialogs instead throws from the getter when no instance was set up through Init.
        /// </summary>
        public static IUserDialogs Instance { get; set; }
    }

    public class ToastConfig
    {
        public ToastConfig(string message) { Message = message; }
        public string Message { get; }
        public TimeSpan Duration { get; private set; } = TimeSpan.FromSeconds(3);
        public Color? BackgroundColor { get; private set; }
        public Color? MessageTextColor { get; private set; }
        public ToastConfig SetDuration(int millis) { Duration = TimeSpan.FromMilliseconds(millis); return this; }
        public ToastConfig SetBackgroundColor(Color color) { BackgroundColor = color; return this; }
        public ToastConfig SetMessageTextColor(Color color) { MessageTextColor = color; return this; }
    }

    public enum InputType { Default, Name, Number, Password }

    public class PromptConfig
    {
        public string Title { get; private set; }
        public string Placeholder { get; private set; }
        public InputType InputType { get; private set; }
        public bool IsCancellable { get; private set; }
        public string OkText { get; private set; } = "Ok";
        public string CancelText { get; private set; } = "Cancel";
        public PromptConfig SetTitle(string title) { Title = title; return this; }
        public PromptConfig SetPlaceholder(string placeholder) { Placeholder = placeholder; return this; }
        public PromptConfig SetInputMode(InputType inputType) { InputType = inputType; return this; }
        public PromptConfig SetCancellable(bool cancellable) { IsCancellable = cancellable; return this; }
        public PromptConfig SetOkText(string text) { OkText = text; return this; }
        public PromptConfig SetCancelText(string text) { CancelText = text; return this; }
    }

    public class PromptResult
    {
        public PromptResult(bool ok, string text) { Ok = ok; Text = text; }
        public bool Ok { get; }
        public string Text { get; }
    }
}
