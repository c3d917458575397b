// Stand-in for AndroidX (AppCompat, Fragment, Core, DocumentFile) and Material (Snackbar).
using Android.Content;
using Android.OS;
using Android.Views;

namespace AndroidX.AppCompat.Widget
{
    public class AppCompatEditText : Android.Widget.EditText
    {
        public AppCompatEditText(Context context) : base(context) { }
        public AppCompatEditText(Context context, Android.Util.IAttributeSet? attrs) : base(context, attrs) { }
        public AppCompatEditText(Context context, Android.Util.IAttributeSet? attrs, int defStyleAttr) : base(context, attrs, defStyleAttr) { }
        protected AppCompatEditText(IntPtr javaReference, Android.Runtime.JniHandleOwnership transfer) : base(javaReference, transfer) { }
    }
}

namespace AndroidX.AppCompat.App
{
    public class AppCompatActivity : AndroidX.Fragment.App.FragmentActivity { }
}

namespace AndroidX.Fragment.App
{
    public class FragmentActivity : Android.App.Activity
    {
        /// <summary>
        /// Each read builds a new FragmentManager, where Android returns the activity's single
        /// manager.
        /// </summary>
        public FragmentManager SupportFragmentManager => new(this);
    }

    public class Fragment : Java.Lang.Object
    {
        public virtual View? OnCreateView(LayoutInflater inflater, ViewGroup? container, Bundle? savedInstanceState) => null;
    }

    public class FragmentManager : Java.Lang.Object
    {
        readonly Android.App.Activity activity;
        internal FragmentManager(Android.App.Activity activity) => this.activity = activity;
        public FragmentTransaction BeginTransaction() => new(activity);
    }

    public class FragmentTransaction : Java.Lang.Object
    {
        readonly Android.App.Activity activity;
        readonly List<(int containerViewId, Fragment fragment)> replacements = new();
        internal FragmentTransaction(Android.App.Activity activity) => this.activity = activity;

        public FragmentTransaction Replace(int containerViewId, Fragment fragment)
        {
            replacements.Add((containerViewId, fragment));
            return this;
        }

        /// <summary>Runs on the main looper: each fragment's view replaces what its container held.</summary>
        public int Commit()
        {
            Looper.MainLooper.Post(() =>
            {
                foreach (var (id, fragment) in replacements)
                {
                    var container = activity.Window.DecorView.FindViewById<ViewGroup>(id)!;
                    var view = fragment.OnCreateView(LayoutInflater.From(activity), container, null);
                    container.RemoveAllViews();
                    if (view != null)
                        container.AddView(view, new ViewGroup.LayoutParams(-1, -1));
                }
            });
            return 0;
        }
    }
}

namespace AndroidX.Core.App
{
    using Android.App;

    public class NotificationCompat
    {
        public class Builder : Java.Lang.Object
        {
            readonly Notification notification;

            public Builder(Context context, string channelId) => notification = new Notification { ChannelId = channelId };

            /// <summary>
            /// These six setters drop their values; only the channel, ticker and content text reach
            /// the built Notification.
            /// </summary>
            public Builder SetSmallIcon(int icon) => this;
            public Builder SetPriority(int priority) => this;
            public Builder SetOngoing(bool ongoing) => this;
            public Builder SetAutoCancel(bool autoCancel) => this;
            public Builder SetCategory(string category) => this;
            public Builder SetContentIntent(PendingIntent intent) => this;

            public Builder SetTicker(string tickerText)
            {
                notification.Ticker = tickerText;
                return this;
            }

            public Builder SetContentText(string text)
            {
                notification.Text = text;
                return this;
            }

            public Notification Build() => notification;
        }
    }
}

namespace AndroidX.DocumentFile.Provider
{
    public class DocumentFile : Java.Lang.Object
    {
        DocumentFile(Android.Net.Uri uri) => Uri = uri;

        public Android.Net.Uri Uri { get; }

        public static DocumentFile FromSingleUri(Context context, Android.Net.Uri singleUri) => new(singleUri);

        /// <summary>Only a content://…/tree/… URI is a tree.</summary>
        public static DocumentFile FromTreeUri(Context context, Android.Net.Uri treeUri) =>
            treeUri.Scheme == "content" && treeUri.Path?.StartsWith("/tree/") == true ? new(treeUri) : throw new ArgumentException("Invalid URI: " + treeUri);
    }
}

namespace Google.Android.Material.Snackbar
{
    using global::Android.Views;

    public class Snackbar : Java.Lang.Object
    {
        public const int LengthShort = -1, LengthLong = 0;
        readonly string text;

        Snackbar(View parent, string text)
        {
            this.text = text;
            View = new View(parent.Context) { LayoutParameters = new global::Android.Widget.FrameLayout.LayoutParams(-1, -2) };
        }

        public View View { get; }

        /// <summary>
        /// The duration is ignored, and Show only reports the text to Host instead of drawing a bar
        /// on screen.
        /// </summary>
        public static Snackbar Make(View view, string text, int duration) => new(view, text);

        public void Show() => global::Android.Runtime.Host.Show("snackbar: " + text);
    }
}
