// Stand-in for the Android API (Mono.Android and the support library): the members the Droid head calls.
// The installed package (manifest, res, assets) is the folder apk/ beside the program; the app's private
// folder is HOME; whatever would leave the app (intents, sounds) goes to the presenter.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Android.App;
using Android.Content;
using Android.Content.Res;
using Xamarin.Forms.Platform.Android;

namespace Android.App
{
    public class ActivityAttribute : Attribute
    {
        public string Name { get; set; }
        public string Label { get; set; }
    }

    public class Application : Context
    {
        public static Context Context { get; internal set; }
    }

    public class Activity : Context
    {
        /// <summary>
        /// Every Activity built here puts a new Application into Application.Context, so the
        /// application context changes with each activity; on Android the application context
        /// exists before any activity and stays the same one.
        /// </summary>
        public Activity() { Application.Context = new Application(); }

        public Intent Intent { get; set; }

        protected virtual void OnCreate(Android.OS.Bundle savedInstanceState) { }

        /// <summary>What Android does to start the activity.</summary>
        public void PerformCreate(Android.OS.Bundle savedInstanceState) => OnCreate(savedInstanceState);

        /// <summary>
        /// Android's default OnBackPressed finishes the activity; here nothing closes and only the
        /// presenter is told, so the activity and its state stay as they were.
        /// </summary>
        public virtual void OnBackPressed() => Presenter.Current.Report("activity finished: the app went to the background");
    }
}

namespace Android.Content
{
    [Flags]
    public enum ActivityFlags { GrantReadUriPermission = 1, NewTask = 0x10000000 }

    public class Context
    {
        /// <summary>The unpacked package: AndroidManifest.xml, res/, assets/.</summary>
        internal static string Package => Path.Combine(AppContext.BaseDirectory, "apk");

        public Context ApplicationContext => Application.Context;
        public Java.IO.File FilesDir => new Java.IO.File(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile, Environment.SpecialFolderOption.DoNotVerify));
        public AssetManager Assets => new AssetManager();
        /// <summary>As Android does, an activity started from a context that is not an activity needs a new task.</summary>
        public void StartActivity(Intent intent)
        {
            if (!(this is Activity) && !intent.Flags.HasFlag(ActivityFlags.NewTask))
                throw new Android.Util.AndroidRuntimeException("Calling startActivity() from outside of an Activity context requires the FLAG_ACTIVITY_NEW_TASK flag.");
            Presenter.Current.Started(intent);
        }
    }

    public class Intent
    {
        public const string ActionMain = "android.intent.action.MAIN", ActionView = "android.intent.action.VIEW", ActionSend = "android.intent.action.SEND";
        public const string ExtraEmail = "android.intent.extra.EMAIL", ExtraSubject = "android.intent.extra.SUBJECT", ExtraText = "android.intent.extra.TEXT", ExtraStream = "android.intent.extra.STREAM";

        public Intent(string action, Android.Net.Uri data = null) { Action = action; Data = data; }
        public string Action { get; }
        public Android.Net.Uri Data { get; }
        public string Type { get; private set; }
        public ActivityFlags Flags { get; private set; }
        public Dictionary<string, object> Extras { get; } = new Dictionary<string, object>();
        public Intent PutExtra(string name, string value) { Extras[name] = value; return this; }
        public Intent PutExtra(string name, string[] value) { Extras[name] = value; return this; }
        public Intent PutExtra(string name, Android.Net.Uri value) { Extras[name] = value; return this; }
        public Intent SetType(string type) { Type = type; return this; }
        public Intent SetFlags(ActivityFlags flags) { Flags = flags; return this; }
    }
}

namespace Android.Content.Res
{
    public class AssetManager
    {
        public AssetFileDescriptor OpenFd(string fileName)
        {
            var path = Path.Combine(Context.Package, "assets", fileName);
            if (!File.Exists(path))
                throw new Java.IO.FileNotFoundException(fileName);
            return new AssetFileDescriptor(fileName, new FileInfo(path).Length);
        }
    }

    public class AssetFileDescriptor : IDisposable
    {
        internal AssetFileDescriptor(string name, long length) { Name = name; Length = length; }
        internal string Name { get; }
        public long Length { get; }
        /// <summary>
        /// Closing does nothing here, since no file is held open; Android's AssetFileDescriptor
        /// closes its underlying file descriptor.
        /// </summary>
        public void Dispose() { }
    }
}

namespace Android.Media
{
    /// <summary>Plays nothing: starting it tells the presenter which asset sounds.</summary>
    public class MediaPlayer : IDisposable
    {
        AssetFileDescriptor source;
        public void SetDataSource(AssetFileDescriptor afd) => source = afd;
        public void Prepare() { }
        public void Start() => Presenter.Current.Report("sound: " + source.Name);
        public void Release() { }
        public void Dispose() { }
    }
}

namespace Android.OS
{
    using Android.App;

    public class Bundle { }

    public static class Environment
    {
        /// <summary>$EXTERNAL_STORAGE, else the folder sdcard in the app's private folder.</summary>
        public static Java.IO.File ExternalStorageDirectory =>
            new Java.IO.File(System.Environment.GetEnvironmentVariable("EXTERNAL_STORAGE") ?? Path.Combine(Application.Context.FilesDir.AbsolutePath, "sdcard"));
    }
}

namespace Android.Net
{
    public class Uri
    {
        readonly string text;
        Uri(string text) { this.text = text; }
        public static Uri Parse(string uriString) => new Uri(uriString);
        public static Uri FromFile(Java.IO.File file) => new Uri("file://" + file.AbsolutePath);
        public string Path => new System.Uri(text).LocalPath;
        public string LastPathSegment => System.IO.Path.GetFileName(Path);
        public override string ToString() => text;
    }
}

namespace Android.Support.V4.Content
{
    public class FileProvider
    {
        /// <summary>A content URI for a file in the app's private folder, for an authority that the manifest declares.</summary>
        public static Android.Net.Uri GetUriForFile(Context context, string authority, Java.IO.File file)
        {
            XNamespace android = "http://schemas.android.com/apk/res/android";
            var manifest = XDocument.Load(Path.Combine(Context.Package, "AndroidManifest.xml"));
            if (!manifest.Descendants("provider").Any(p => (string)p.Attribute(android + "authorities") == authority))
                throw new ArgumentException("Couldn't find meta-data for provider with authority " + authority);
            // Unlike the support library, which maps the file through the roots listed in the
            // provider's file-paths meta-data, this stub reads no meta-data: it takes only files
            // under FilesDir and always names their root files in the URI.
            var root = context.FilesDir.AbsolutePath;
            if (!file.AbsolutePath.StartsWith(root + "/"))
                throw new ArgumentException("Failed to find configured root that contains " + file.AbsolutePath);
            return Android.Net.Uri.Parse("content://" + authority + "/files" + file.AbsolutePath.Substring(root.Length));
        }
    }
}

namespace Android.Util
{
    public class AndroidRuntimeException : Exception
    {
        public AndroidRuntimeException(string message) : base(message) { }
    }
}

namespace Java.IO
{
    public class File
    {
        public File(string path) { AbsolutePath = System.IO.Path.GetFullPath(path); }
        public string AbsolutePath { get; }
    }

    public class FileNotFoundException : System.IO.FileNotFoundException
    {
        public FileNotFoundException(string message) : base(message) { }
    }
}

// These namespaces exist so that the given Droid files' using directives resolve; nothing in them is called.
namespace Android.Runtime { class Namespace { } }
namespace Android.Views { class Namespace { } }
namespace Android.Widget { class Namespace { } }
