// Stand-in for the phone and its user: starts MainActivity as Android would, with the tester in range, and
// drives the app through the operations behind the console commands. Each operation runs on the UI thread,
// lets the app settle, and returns what was shown meanwhile (one line each).
using System;
using System.Collections;
using System.Collections.Generic;
using Stopwatch = System.Diagnostics.Stopwatch;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using AlviVik.Droid;
using Android.Content;
using Lorvofen;
using Plugin.BluetoothLE;
using Rg.Plugins.Popup.Services;
using Syncfusion.SfChart.XForms;
using Syncfusion.SfGauge.XForms;
using Xamarin.Forms;
using Xamarin.Forms.Internals;
using Xamarin.Forms.Platform.Android;

namespace AlviVik.Launcher
{
    /// <summary>An operation the user cannot do (no such element, no open dialog, a wrong answer).</summary>
    public class PhoneException : Exception
    {
        public PhoneException(string message) : base(message) { }
    }

    public class Phone
    {
        MainThread main;
        MainActivity activity;
        int cursor;

        public Tester Tester { get; private set; }
        public Adapter Adapter { get; private set; }
        public Presenter Presenter => Presenter.Current;
        public Platform Platform => Platform.Current;

        /// <summary>Everything shown since the start (alerts, sheets, prompts, loading, toasts, URIs, e-mail, sounds, pages).</summary>
        public IReadOnlyList<string> Log => Presenter.Log;

        /// <summary>The dialog waiting for an answer on top, or null.</summary>
        public Presenter.Dialog Dialog => Presenter.Open.LastOrDefault();

        public Page Top => Platform.Top;

        /// <summary>Starts the app anew, as Android does: with a main intent, or a view intent for FILE.</summary>
        public string Start(string file = null)
        {
            Stop();
            typeof(ConnSingleton).GetField("instance", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
            PopupNavigation.Clear();
            CrossBleAdapter.Current = Adapter = new Adapter();
            Adapter.DevicesInRange.Add(Tester = new Tester());
            cursor = 0;
            main = MainThread.Start();
            return Run(() =>
            {
                activity = new MainActivity
                {
                    Intent = file == null ? new Intent(Intent.ActionMain) : new Intent(Intent.ActionView, Android.Net.Uri.FromFile(new Java.IO.File(file)))
                };
                activity.PerformCreate(null);
            });
        }

        public void Stop()
        {
            if (main == null)
                return;
            Tester.PoweredOn = false;
            main.Quit();
            main = null;
        }

        /// <summary>Runs an action on the UI thread and lets the app settle; what the app throws is shown as an exception, as a crash would be.</summary>
        public string Run(Action action)
        {
            try { main.Invoke(action); }
            catch (PhoneException) { throw; }
            catch (Exception e) { Presenter.Report("exception: " + e); }
            return Settle();
        }

        /// <summary>Waits until the UI thread is idle, no loading dialog shows and no async handler runs (unless it waits on a dialog).</summary>
        string Settle()
        {
            var clock = Stopwatch.StartNew();
            for (int quiet = 0; quiet < 4 && clock.Elapsed.TotalSeconds < 15;)
            {
                Thread.Sleep(50);
                var idle = main.Idle && Presenter.Loading == null && (main.Pending == 0 || Presenter.Open.Count > 0);
                quiet = idle ? quiet + 1 : 0;
            }
            var log = Presenter.Log;
            var lines = log.Skip(cursor);
            cursor = log.Count;
            return string.Join("\n", lines);
        }

        /// <summary>Reads the app's state on the UI thread.</summary>
        public T Ui<T>(Func<T> f)
        {
            T result = default;
            main.Invoke(() => result = f());
            return result;
        }

        static Dictionary<string, object> Names(Element page) =>
            NameScope.GetNameScope(page) is NameScope scope
                ? (Dictionary<string, object>)typeof(NameScope).GetField("_names", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(scope)
                : new Dictionary<string, object>();

        /// <summary>The pages that take touches: the popup on top, else the page on top and its containers.</summary>
        IEnumerable<Page> Screen => Platform.Chain;

        /// <summary>The element named NAME (x:Name) on the pages on screen, innermost page first (on the UI thread).</summary>
        object Find(string name)
        {
            foreach (var page in Screen.Reverse())
                if (Names(page).TryGetValue(name, out var found))
                    return found is ToolbarItem || Visible(found) ? found : throw new PhoneException(name + " is not visible");
            throw new PhoneException("no element " + name + " on the page");
        }

        /// <summary>The visible element named NAME, for a test to read (through Ui).</summary>
        public T Find<T>(string name) => Ui(() => (T)Find(name));

        static bool Visible(object o)
        {
            if (o is Cell cell)
                o = cell.Parent;
            if (!(o is VisualElement))
                return false;
            for (var e = (Element)o; e != null; e = e.Parent)
                if (e is VisualElement v && !v.IsVisible)
                    return false;
            return true;
        }

        static ListView List(object o) => o as ListView ?? throw new PhoneException("not a list");

        static Cell Row(ListView list, int? row) =>
            row >= 0 && row < list.TemplatedItems.Count ? list.TemplatedItems[row.Value] : throw new PhoneException("no row " + row);

        public string Tap(string name, int? row = null) => Run(() =>
        {
            switch (Find(name))
            {
                case ToolbarItem item: ((IMenuItemController)item).Activate(); break;
                case ListView list: list.NotifyRowTapped(row ?? -1, Row(list, row)); break;
                case SfChart chart when row != null: chart.SelectDataPoint(row.Value); break;
                case Button button when button.IsEnabled: button.SendClicked(); break;
                case View view when view.GestureRecognizers.OfType<TapGestureRecognizer>().Any():
                    foreach (var tap in view.GestureRecognizers.OfType<TapGestureRecognizer>().ToList())
                        tap.SendTapped(view);
                    break;
                default: throw new PhoneException(name + " cannot be tapped");
            }
        });

        public string Menu(string name, int row, string item) => Run(() =>
        {
            var action = Row(List(Find(name)), row).ContextActions.FirstOrDefault(m => m.Text == item) ?? throw new PhoneException("no context action " + item);
            ((IMenuItemController)action).Activate();
        });

        public string Type(string name, string text) => Run(() =>
        {
            switch (Find(name))
            {
                case InputView entry:
                    entry.SetValueFromRenderer(VisualElement.IsFocusedPropertyKey, true);
                    entry.SetValueFromRenderer(InputView.TextProperty, text);
                    entry.SetValueFromRenderer(VisualElement.IsFocusedPropertyKey, false);
                    break;
                case EntryCell cell: cell.SetValueFromRenderer(EntryCell.TextProperty, text); break;
                default: throw new PhoneException(name + " is not an entry");
            }
        });

        public string Toggle(string name) => Run(() =>
        {
            switch (Find(name))
            {
                case Switch s: s.SetValueFromRenderer(Switch.IsToggledProperty, !s.IsToggled); break;
                case SwitchCell cell: cell.On = !cell.On; break;
                default: throw new PhoneException(name + " is not a switch");
            }
        });

        public string Swipe(string name, double dx) => Run(() =>
        {
            var view = Find(name) as View;
            var pans = view?.GestureRecognizers.OfType<PanGestureRecognizer>().ToList();
            if (pans == null || pans.Count == 0)
                throw new PhoneException(name + " cannot be swiped");
            foreach (IPanGestureController pan in pans)
            {
                pan.SendPanStarted(view, 1);
                pan.SendPan(view, dx, 0, 1);
                pan.SendPanCompleted(view, 1);
            }
        });

        public string Tab(int n) => Run(() =>
        {
            var tabs = Screen.OfType<TabbedPage>().LastOrDefault() ?? throw new PhoneException("no tabs on the page");
            tabs.CurrentPage = n >= 0 && n < tabs.Children.Count ? tabs.Children[n] : throw new PhoneException("no tab " + n);
        });

        /// <summary>Answers the dialog on top with a button's text; a prompt: OK with TEXT, Cancel with null.</summary>
        public string Answer(string text = null) => Run(() =>
        {
            try { Presenter.Answer(text); }
            catch (ArgumentException e) { throw new PhoneException(e.Message); }
        });

        /// <summary>The hardware back button: it closes an open dialog, else goes to the activity.</summary>
        public string Back() => Run(() =>
        {
            if (Presenter.Open.Count > 0)
                Presenter.Dismiss();
            else if (Presenter.Loading == null)
                activity.OnBackPressed();
        });

        public string Rotate() => Run(() => Platform.Rotate());

        public string Wait(double seconds)
        {
            Thread.Sleep(TimeSpan.FromSeconds(seconds));
            return Settle();
        }

        /// <summary>Sets the tester's raw counts (those given).</summary>
        public string Sensor(int? load = null, int? gap = null, int? ultrasonic = null)
        {
            Tester.Load = load ?? Tester.Load;
            Tester.Gap = gap ?? Tester.Gap;
            Tester.Ultrasonic = ultrasonic ?? Tester.Ultrasonic;
            Thread.Sleep(300);
            return Settle();
        }

        /// <summary>The tester sends a peak (m) or an end (e) event.</summary>
        public string Event(char e)
        {
            Tester.SendEvent(e);
            return Settle();
        }

        public string Device(bool on)
        {
            Tester.PoweredOn = on;
            return Settle();
        }

        public string Bluetooth(bool on)
        {
            Adapter.Status = on ? AdapterStatus.PoweredOn : AdapterStatus.PoweredOff;
            return Settle();
        }

        /// <summary>The page on top: title and type, tabs, toolbar items, and every visible named element with its text or value.</summary>
        public string Show()
        {
            var text = new StringBuilder(Settle());
            main.Invoke(() =>
            {
                var chain = Screen.ToList();
                var top = Platform.Top;
                text.AppendLine().Append($"on top: {top.Title} ({top.GetType().Name}){(Platform.Size.Width > Platform.Size.Height ? ", landscape" : "")}");
                foreach (var tabs in chain.OfType<TabbedPage>())
                    text.AppendLine().Append("tabs: " + string.Join(" | ", tabs.Children.Select((c, i) => $"{i} {c.Title}{(c == tabs.CurrentPage ? " (shown)" : "")}")));
                foreach (var page in chain)
                    foreach (var item in page.ToolbarItems)
                        text.AppendLine().Append($"toolbar: {item.StyleId} \"{item.Text}\"{((item.IconImageSource as FileImageSource)?.File is string icon ? " [" + icon + "]" : "")}");
                foreach (var page in chain)
                    foreach (var named in Names(page))
                        if (!(named.Value is ToolbarItem) && Visible(named.Value))
                            text.AppendLine().Append($"{named.Key}: {Describe(named.Value)}");
                foreach (var dialog in Presenter.Open)
                    text.AppendLine().Append("open: " + dialog);
                if (Presenter.Loading != null)
                    text.AppendLine().Append("loading: " + Presenter.Loading);
            });
            return text.ToString().TrimStart('\n');
        }

        static string Q(string s) => "\"" + s + "\"";

        static string Describe(object o)
        {
            switch (o)
            {
                case Label l: return Q(l.Text ?? l.FormattedText?.ToString());
                case Button b: return "button " + Q(b.Text) + (b.IsEnabled ? "" : " (disabled)");
                case InputView e: return "entry " + Q(e.Text);
                case Switch s: return "switch " + (s.IsToggled ? "on" : "off");
                case SwitchCell c: return Q(c.Text) + " switch " + (c.On ? "on" : "off");
                case EntryCell c: return Q(c.Label) + " entry " + Q(c.Text);
                case TextCell c: return Q(c.Text) + " " + Q(c.Detail);
                case Image i: return "image " + (i.Source as FileImageSource)?.File;
                case TableView t: return "table: " + string.Join(" | ", t.Root.Select(s => s.Title));
                case ListView l:
                    return "list" + string.Concat(l.TemplatedItems.Select((c, i) => $"\n  {i}: {RowText(c)}"));
                case SfChart c:
                    return "chart " + Q(c.Title?.Text) + ": " + string.Join(", ", c.Series.Select(s => (s.ItemsSource as IEnumerable)?.Cast<object>().Count() + " points"));
                case SfLinearGauge g: return "gauge " + string.Join(" ", g.Scales.SelectMany(s => s.Pointers).Select(p => p.Value.ToString("0.##")));
                case SfCircularGauge g:
                    return "gauge " + string.Join(" ", g.Headers.Select(h => Q(h.Text)).Concat(g.Scales.SelectMany(s => s.Pointers).Select(p => p.Value.ToString("0.##"))));
                case ProgressBar p: return "progress " + p.Progress.ToString("0.##");
                default: return o.GetType().Name;
            }
        }

        static string RowText(Cell cell)
        {
            switch (cell)
            {
                case TextCell t: return t.Text + (string.IsNullOrEmpty(t.Detail) ? "" : " / " + t.Detail);
                case ViewCell v: return string.Join(" ", Texts(v.View));
                default: return cell.BindingContext?.ToString();
            }
        }

        static IEnumerable<string> Texts(Element e) =>
            (e is Label l && l.IsVisible ? new[] { l.Text } : new string[0]).Concat(e.LogicalChildren.SelectMany(Texts));
    }
}
