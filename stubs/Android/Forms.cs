// Stand-in for Xamarin.Forms' Android platform (Xamarin.Forms.Platform.Android): Forms.Init, the activity
// that loads the app, and a headless platform: one UI thread, timers, a ticker, page lifecycle, back, layout.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Android.Content;
using Android.OS;
using Rg.Plugins.Popup.Services;
using Xamarin.Forms.Internals;
using Xamarin.Forms.Platform.Android;

namespace Xamarin.Forms
{
    public static class Forms
    {
        public static void Init(Context activity, Bundle bundle)
        {
            Device.PlatformServices = new PlatformServices();
            Device.Info = new PhoneInfo();
            Device.SetIdiom(TargetIdiom.Phone);
            Ticker.SetDefault(null);
            DependencyService.Register<ISystemResourcesProvider, SystemResources>();
            Presenter.Current?.Unsubscribe();
            Acr.UserDialogs.UserDialogs.Instance = Presenter.Current = new Presenter();
        }
    }
}

namespace Xamarin.Forms.Platform.Android
{
    public class FormsAppCompatActivity : global::Android.App.Activity
    {
        protected void LoadApplication(Application application) => Platform.Current = new Platform(application);

        public override void OnBackPressed()
        {
            if (!Platform.Current.SendBackButtonPressed())
                base.OnBackPressed();
        }
    }

    /// <summary>The UI thread: a queue of work that it runs one at a time, and its SynchronizationContext.</summary>
    public class MainThread : SynchronizationContext
    {
        public static MainThread Current { get; private set; }

        /// <summary>The start of the app that the running code belongs to: it flows with the execution context.</summary>
        static readonly AsyncLocal<MainThread> owner = new AsyncLocal<MainThread>();

        /// <summary>True in work that an earlier start of the app left running (delays, thread-pool work): what it posts or shows is dropped.</summary>
        public static bool Stale => owner.Value != null && owner.Value != Current;

        readonly BlockingCollection<Action> queue = new BlockingCollection<Action>();
        readonly List<Timer> timers = new List<Timer>();
        readonly Thread thread;
        volatile bool busy;
        int pending;

        MainThread()
        {
            Current = owner.Value = this;
            Platform.Current = null;
            thread = new Thread(Loop) { IsBackground = true, Name = "main" };
            thread.Start();
        }

        public static MainThread Start() => new MainThread();

        public bool IsCurrent => Thread.CurrentThread == thread;

        /// <summary>No work queued or running, no animation going.</summary>
        public bool Idle => queue.Count == 0 && !busy && !PhoneTicker.Running;

        /// <summary>Async void methods started on this thread and not yet finished.</summary>
        public int Pending => pending;

        void Loop()
        {
            SetSynchronizationContext(this);
            foreach (var action in queue.GetConsumingEnumerable())
            {
                busy = true;
                Run(action);
                Run(() => Platform.Current?.Sync());
                busy = queue.Count > 0;
            }
        }

        static void Run(Action action)
        {
            try { action(); }
            catch (Exception e) { Presenter.Current?.Report("exception: " + e); }
        }

        public void BeginInvoke(Action action)
        {
            if (!Stale)
                Enqueue(action);
        }

        void Enqueue(Action action)
        {
            try { queue.Add(action); }
            catch (InvalidOperationException) { } // stopped
        }

        /// <summary>Runs the action on this thread and waits for it; its exception is thrown here.</summary>
        public void Invoke(Action action)
        {
            if (IsCurrent) { action(); return; }
            Exception error = null;
            using (var done = new ManualResetEventSlim())
            {
                Enqueue(() => { try { action(); } catch (Exception e) { error = e; } finally { done.Set(); } });
                done.Wait();
            }
            if (error != null)
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(error).Throw();
        }

        public void StartTimer(TimeSpan interval, Func<bool> callback)
        {
            Timer timer = null;
            timer = new Timer(_ => BeginInvoke(() => { if (!callback()) timer.Dispose(); }));
            lock (timers) timers.Add(timer);
            timer.Change(interval, interval);
        }

        public void Quit()
        {
            lock (timers) timers.ForEach(t => t.Dispose());
            queue.CompleteAdding();
        }

        public override void Post(SendOrPostCallback d, object state) => BeginInvoke(() => d(state));
        public override void Send(SendOrPostCallback d, object state) => Invoke(() => d(state));
        public override void OperationStarted() => Interlocked.Increment(ref pending);
        public override void OperationCompleted() => Interlocked.Decrement(ref pending);
        public override SynchronizationContext CreateCopy() => this;
    }

    /// <summary>Shows the app's pages: the page on top gets the lifecycle calls, the back button and the phone's size.</summary>
    public class Platform
    {
        public static Platform Current { get; internal set; }

        List<Page> shown = new List<Page>();
        List<Page> popups = new List<Page>();
        bool syncing;

        internal Platform(Application application) { Application = application; }

        public Application Application { get; }
        public Size Size { get; private set; } = new Size(360, 640);

        /// <summary>The pages that take touches, outermost first: the popup on top, else the pages shown.</summary>
        public IReadOnlyList<Page> Chain => popups.Count > 0 ? popups.GetRange(popups.Count - 1, 1) : shown;
        public Page Top => Chain.LastOrDefault();

        /// <summary>The pages shown: MainPage and the current page of each container. A popup is drawn above them; they keep running.</summary>
        List<Page> Visible()
        {
            var chain = new List<Page>();
            for (var page = Application.MainPage; page != null; page = (page as IPageContainer<Page>)?.CurrentPage)
                chain.Add(page);
            return chain;
        }

        /// <summary>Run after each piece of UI work: as Android does, the page leaving gets OnDisappearing, then the page shown OnAppearing; a popup pushed or popped gets its own.</summary>
        internal void Sync()
        {
            if (syncing)
                return;
            syncing = true;
            try
            {
                for (List<Page> now; !(now = Visible()).SequenceEqual(shown) || !popups.SequenceEqual(PopupNavigation.PopupStack);)
                {
                    var old = shown;
                    var oldPopups = popups;
                    var top = Top;
                    shown = now;
                    popups = PopupNavigation.PopupStack.ToList<Page>();
                    int k = 0;
                    while (k < old.Count && k < now.Count && old[k] == now[k])
                        k++;
                    if (Top != null && Top != top)
                        Presenter.Current.Report($"page: {Top.Title} ({Top.GetType().Name})");
                    foreach (var popup in oldPopups.Except(popups).Reverse())
                        popup.SendDisappearing();
                    for (int i = old.Count - 1; i >= k; i--)
                        old[i].SendDisappearing();
                    foreach (var page in now.Concat(popups))
                        page.IsPlatformEnabled = true;
                    foreach (var nav in now.OfType<NavigationPage>())
                    {
                        nav.PopRequested -= OnPopRequested;
                        nav.PopRequested += OnPopRequested;
                    }
                    for (int i = k; i < now.Count; i++)
                        now[i].SendAppearing();
                    foreach (var popup in popups.Except(oldPopups))
                        popup.SendAppearing();
                }
                foreach (var page in shown.Concat(popups))
                    page.Layout(new Rectangle(Point.Zero, Size));
            }
            finally { syncing = false; }
        }

        /// <summary>As Android's navigation renderer does: the page popped gets OnDisappearing on the request, while it is still on the stack.</summary>
        void OnPopRequested(object sender, NavigationRequestedEventArgs e)
        {
            if (shown.Contains(e.Page))
                e.Page.SendDisappearing();
        }

        /// <summary>Turns the phone between portrait and landscape.</summary>
        public void Rotate()
        {
            Size = new Size(Size.Height, Size.Width);
            Device.Info.CurrentOrientation = Size.Width < Size.Height ? DeviceOrientation.Portrait : DeviceOrientation.Landscape;
            Sync();
        }

        /// <summary>The hardware back button: the popup on top first, else the root page (a NavigationPage pops itself); false when nothing took it.</summary>
        public bool SendBackButtonPressed()
        {
            if (PopupNavigation.PopupStack.Count > 0)
            {
                if (!PopupNavigation.PopupStack.Last().SendBackButtonPressed())
                    PopupNavigation.PopAsync();
                return true;
            }
            return Application.MainPage.SendBackButtonPressed();
        }
    }

    class PlatformServices : IPlatformServices
    {
        public bool IsInvokeRequired => !MainThread.Current.IsCurrent;
        public OSAppTheme RequestedTheme => OSAppTheme.Light;
        public string RuntimePlatform => Device.Android;
        public void BeginInvokeOnMainThread(Action action) => MainThread.Current.BeginInvoke(action);
        public Ticker CreateTicker() => new PhoneTicker();
        public Assembly[] GetAssemblies() => AppDomain.CurrentDomain.GetAssemblies();
        public string GetHash(string input) => input.GetHashCode().ToString("x");
        public string GetMD5Hash(string input) => GetHash(input);

        public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes)
        {
            switch (size)
            {
                case NamedSize.Micro: return 10;
                case NamedSize.Small: return 14;
                case NamedSize.Medium: return 17;
                case NamedSize.Large: return 22;
                case NamedSize.Header: return 96;
                case NamedSize.Title: return 24;
                case NamedSize.Caption: return 12;
                default: return 16;
            }
        }

        public Color GetNamedColor(string name) => Color.Default;
        public Task<Stream> GetStreamAsync(Uri uri, CancellationToken cancellationToken) => throw new NotSupportedException();
        public IIsolatedStorageFile GetUserStoreForApplication() => throw new NotSupportedException();

        /// <summary>As on Android: a view intent for the URI.</summary>
        public void OpenUriAction(Uri uri) => global::Android.App.Application.Context.StartActivity(new Intent(Intent.ActionView, global::Android.Net.Uri.Parse(uri.ToString())).SetFlags(ActivityFlags.NewTask));

        public void StartTimer(TimeSpan interval, Func<bool> callback) => MainThread.Current.StartTimer(interval, callback);
        public void QuitApplication() => Presenter.Current.Report("app quit");
        public SizeRequest GetNativeSize(VisualElement view, double widthConstraint, double heightConstraint) => new SizeRequest(new Size(40, 20));
    }

    /// <summary>Drives animations: a frame every 16 ms on the UI thread while any runs.</summary>
    class PhoneTicker : Ticker, IDisposable
    {
        public static bool Running { get; private set; }
        Timer timer;
        int queued;

        protected override void EnableTimer()
        {
            Running = true;
            timer = new Timer(_ =>
            {
                if (Interlocked.Exchange(ref queued, 1) == 0)
                    MainThread.Current.BeginInvoke(() => { queued = 0; SendSignals(); });
            }, null, 16, 16);
        }

        protected override void DisableTimer()
        {
            Running = false;
            timer?.Dispose();
        }

        public void Dispose() => DisableTimer();
    }

    class PhoneInfo : DeviceInfo
    {
        public override Size PixelScreenSize => new Size(1080, 1920);
        public override Size ScaledScreenSize => new Size(360, 640);
        public override double ScalingFactor => 3;
    }

    class SystemResources : ISystemResourcesProvider
    {
        public IResourceDictionary GetSystemResources() => new ResourceDictionary();
    }
}
