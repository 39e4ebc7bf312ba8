// Stand-in for the phone's screen and the apps beside this one: it receives what the app would show (alerts,
// action sheets, the UserDialogs dialogs, toasts), the intents it starts (URIs, e-mail) and the sounds it plays;
// it keeps them in a log, and the open dialogs wait for an answer.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Acr.UserDialogs;
using Android.Content;
using Xamarin.Forms.Internals;

namespace Xamarin.Forms.Platform.Android
{
    public class Presenter : IUserDialogs
    {
        public static Presenter Current { get; internal set; }

        public class Dialog
        {
            internal Dialog(string kind, string title, string message, IEnumerable<string> buttons, Action<string> close)
            {
                Kind = kind; Title = title; Message = message; Buttons = buttons.Where(b => b != null).ToList(); Close = close;
            }
            public string Kind { get; }
            public string Title { get; }
            public string Message { get; }
            public IReadOnlyList<string> Buttons { get; }
            /// <summary>Gets the button pressed (a prompt: the text entered), or null when dismissed.</summary>
            internal Action<string> Close { get; }
            public override string ToString() => $"{Kind} \"{Title}\"{(Message == null ? "" : ": " + Message)} [{string.Join("] [", Buttons)}]";
        }

        readonly List<string> log = new List<string>();
        readonly List<Dialog> open = new List<Dialog>();

        public Presenter()
        {
            MessagingCenter.Subscribe<Page, AlertArguments>(this, Page.AlertSignalName, (page, a) =>
                Show(new Dialog("alert", a.Title, a.Message, new[] { a.Accept, a.Cancel }, b => a.SetResult(b != null && b == a.Accept))));
            MessagingCenter.Subscribe<Page, ActionSheetArguments>(this, Page.ActionSheetSignalName, (page, a) =>
                Show(new Dialog("action sheet", a.Title, null, new[] { a.Destruction }.Concat(a.Buttons).Concat(new[] { a.Cancel }), a.SetResult)));
        }

        internal void Unsubscribe()
        {
            MessagingCenter.Unsubscribe<Page, AlertArguments>(this, Page.AlertSignalName);
            MessagingCenter.Unsubscribe<Page, ActionSheetArguments>(this, Page.ActionSheetSignalName);
        }

        /// <summary>Everything shown, in order, one line each.</summary>
        public IReadOnlyList<string> Log { get { lock (log) return log.ToList(); } }

        /// <summary>The dialogs waiting for an answer; the last is on top.</summary>
        public IReadOnlyList<Dialog> Open { get { lock (log) return open.ToList(); } }

        /// <summary>The title of the loading dialog on screen, or null.</summary>
        public string Loading { get; private set; }

        public void Report(string line)
        {
            if (MainThread.Stale)
                return;
            lock (log) log.Add(line);
        }

        void Show(Dialog dialog)
        {
            if (MainThread.Stale)
                return;
            lock (log) open.Add(dialog);
            Report(dialog.ToString());
        }

        /// <summary>Answers the dialog on top: with a button's text (a prompt: OK with the text, Cancel with null).</summary>
        public void Answer(string text)
        {
            var dialog = Open.LastOrDefault() ?? throw new ArgumentException("no dialog is open");
            if (dialog.Kind != "prompt")
            {
                if (text == null && dialog.Buttons.Count == 1)
                    text = dialog.Buttons[0];
                if (!dialog.Buttons.Contains(text))
                    throw new ArgumentException($"answer with one of [{string.Join("] [", dialog.Buttons)}]");
            }
            Close(dialog, text);
        }

        /// <summary>The back button on an open dialog: it closes without an answer.</summary>
        public void Dismiss() => Close(Open.Last(), null);

        void Close(Dialog dialog, string answer)
        {
            lock (log) open.Remove(dialog);
            Report($"answered {dialog.Kind} \"{dialog.Title}\": {answer ?? "(dismissed)"}");
            dialog.Close(answer);
        }

        internal void Started(Intent intent)
        {
            if (intent.Action == Intent.ActionSend)
                Report($"e-mail: to {string.Join(", ", (string[])intent.Extras[Intent.ExtraEmail])}; subject \"{intent.Extras[Intent.ExtraSubject]}\"; " +
                    $"body \"{intent.Extras[Intent.ExtraText]}\"; attachment {intent.Extras[Intent.ExtraStream]}");
            else
                Report("uri opened: " + intent.Data);
        }

        public void ShowLoading(string title = null)
        {
            if (MainThread.Stale)
                return;
            Loading = title ?? "";
            Report("loading: " + title);
        }

        public void HideLoading()
        {
            if (MainThread.Stale)
                return;
            if (Loading != null)
                Report("loading hidden");
            Loading = null;
        }

        public IDisposable Alert(string message, string title = null, string okText = null)
        {
            var dialog = new Dialog("alert", title, message, new[] { okText ?? "Ok" }, b => { });
            Show(dialog);
            return new Closer(() => { lock (log) open.Remove(dialog); });
        }

        public IDisposable Toast(ToastConfig config)
        {
            Report("toast: " + config.Message);
            return new Closer(() => { });
        }

        public Task<PromptResult> PromptAsync(PromptConfig config)
        {
            var result = new TaskCompletionSource<PromptResult>();
            Show(new Dialog("prompt", config.Title, config.Placeholder, new[] { config.OkText, config.IsCancellable ? config.CancelText : null },
                text => result.SetResult(new PromptResult(text != null, text ?? ""))));
            return result.Task;
        }

        class Closer : IDisposable
        {
            readonly Action close;
            public Closer(Action close) { this.close = close; }
            public void Dispose() => close();
        }
    }
}
