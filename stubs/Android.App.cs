// Stand-in for Mono.Android's Android.App, Android.Content (with .PM and .Res) and Android.Net: contexts, the application
// and activities, assets, content URIs, notifications.
using Android.Runtime;

namespace Android
{
    public static class Resource
    {
        public static class Id
        {
            public const int Content = 16908290, Cut = 16908320, Copy = 16908321, Paste = 16908322, SelectAll = 16908319;
        }
    }
}

namespace Android.Content
{
    [Flags]
    public enum ActivityFlags { GrantReadUriPermission = 1, NewTask = 0x10000000 }

    public class Context : Java.Lang.Object
    {
        public const string InputMethodService = "input_method";

        public Context() { }
        protected Context(IntPtr handle, JniHandleOwnership transfer) : base(handle, transfer) { }

        public Java.IO.File FilesDir => new(Host.DataDir);
        public Res.AssetManager Assets { get; } = new();
        public ContentResolver ContentResolver { get; } = new();
        public Context ApplicationContext => Android.App.Application.Context;
        /// <summary>
        /// Fixed here; a real Context returns the installed app's own package name.
        /// </summary>
        public string PackageName => "com.companyname.csharpshellmauiappplugin";
        public PM.PackageManager PackageManager { get; } = new();

        /// <summary>
        /// Only the input method service is known to this stub; any other name gives null, where
        /// Android returns the matching system service.
        /// </summary>
        public Java.Lang.Object? GetSystemService(string name) =>
            name == InputMethodService ? Android.Views.InputMethods.InputMethodManager.Instance : null;
    }

    public class Intent : Java.Lang.Object
    {
        public ActivityFlags Flags { get; private set; }

        public Intent AddFlags(ActivityFlags flags)
        {
            Flags |= flags;
            return this;
        }
    }

    public class ContentResolver : Java.Lang.Object
    {
        /// <summary>
        /// Empty in this stub: no permission is kept, while Android persists the URI grant across
        /// restarts.
        /// </summary>
        public void TakePersistableUriPermission(Android.Net.Uri uri, ActivityFlags modeFlags) { }

        // As Android's InputStreamInvoker, the stream can't seek
        public Stream OpenInputStream(Android.Net.Uri uri) =>
            uri.Scheme == "file" ? System.IO.Pipelines.PipeReader.Create(File.OpenRead(uri.Path!)).AsStream() : throw new Java.IO.FileNotFoundException("No content provider: " + uri);
    }
}

namespace Android.Content.PM
{
    [Flags]
    public enum ConfigChanges { Orientation = 0x80, ScreenLayout = 0x100, UiMode = 0x200, ScreenSize = 0x400, SmallestScreenSize = 0x800, Density = 0x1000 }

    public class PackageManager : Java.Lang.Object
    {
        /// <summary>
        /// For the stub's own package, this gives an Intent with no component and no launch flags
        /// set; for any other package it gives null. Android returns the package's launcher intent.
        /// </summary>
        public Intent? GetLaunchIntentForPackage(string packageName) =>
            packageName == Android.App.Application.Context.PackageName ? new Intent() : null;
    }
}

namespace Android.Content.Res
{
    public class AssetManager : Java.Lang.Object
    {
        public Stream Open(string fileName) => Host.Open("assets/" + fileName);

        public AssetFileDescriptor OpenNonAssetFd(string fileName) => new(Host.Open(fileName));
    }

    public class AssetFileDescriptor : Java.Lang.Object
    {
        readonly Stream stream;
        internal AssetFileDescriptor(Stream stream) => this.stream = stream;
        public Stream CreateInputStream() => stream;
    }
}

namespace Android.Net
{
    public class Uri : Java.Lang.Object
    {
        readonly string text;
        Uri(string text) => this.text = text;
        public static Uri Parse(string uriString) => new(uriString);
        public string? Scheme => System.Uri.TryCreate(text, UriKind.Absolute, out var uri) ? uri.Scheme : null;
        public string? Path => System.Uri.TryCreate(text, UriKind.Absolute, out var uri) ? uri.LocalPath : null;
        public override string ToString() => text;
    }
}

namespace Android.App
{
    using Android.Content;
    using Android.OS;

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ApplicationAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ActivityAttribute : Attribute
    {
        public bool MainLauncher { get; set; }
        public Android.Content.PM.ConfigChanges ConfigurationChanges { get; set; }
    }

    public class Application : Context
    {
        public Application(IntPtr handle, JniHandleOwnership transfer) : base(handle, transfer)
        {
            Context = this;
            Java.Lang.JavaSystem.WatchShutdown();
        }

        public static Context Context { get; private set; } = null!;

        public virtual void OnCreate() { }
    }

    public class Activity : Context
    {
        internal static Activity? Current;

        public Activity() => Window = new Window(this);

        public Window Window { get; }

        protected virtual void OnCreate(Bundle? savedInstanceState) => Current = this;

        internal void Create() => OnCreate(null);
    }

    public class Window : Java.Lang.Object, IBinder
    {
        internal Window(Context context)
        {
            DecorView = new Android.Widget.FrameLayout(context);
            DecorView.AddView(new Android.Widget.FrameLayout(context) { Id = Android.Resource.Id.Content }, new Android.Views.ViewGroup.LayoutParams(-1, -1));
        }

        public Android.Widget.FrameLayout DecorView { get; }
    }

    public enum NotificationImportance { Default = 3, High = 4 }

    public class Notification : Java.Lang.Object
    {
        public const string CategoryService = "service";
        internal string? ChannelId, Ticker, Text;
    }

    public class NotificationChannel : Java.Lang.Object
    {
        internal readonly string Id;
        /// <summary>
        /// The name and importance are dropped here; only the id is kept, and Notify checks that
        /// id.
        /// </summary>
        public NotificationChannel(string id, string name, NotificationImportance importance) => Id = id;
    }

    public class NotificationManager : Java.Lang.Object
    {
        static readonly HashSet<string> channels = new();

        public static NotificationManager FromContext(Context context) => new();

        public void CreateNotificationChannel(NotificationChannel channel) => channels.Add(channel.Id);

        /// <summary>From Android 8.0 on, a notification whose channel was never created is not shown.</summary>
        public void Notify(int id, Notification notification)
        {
            if (Build.VERSION.SdkInt < BuildVersionCodes.O || channels.Contains(notification.ChannelId ?? ""))
                Host.Show($"notification: {notification.Ticker}: {notification.Text}");
        }
    }

    [Flags]
    public enum PendingIntentFlags { Immutable = 0x4000000, UpdateCurrent = 0x8000000, OneShot = 0x40000000 }

    public class PendingIntent : Java.Lang.Object
    {
        /// <summary>
        /// All arguments are ignored, and the PendingIntent returned launches nothing.
        /// </summary>
        public static PendingIntent GetActivity(Context context, int requestCode, Intent intent, PendingIntentFlags flags) => new();
    }
}
