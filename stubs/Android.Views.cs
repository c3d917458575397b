// Stand-in for Mono.Android's Android.Views and the layouts and toasts of Android.Widget: the view tree, layout
// inflation, key events, action-mode menus.
using System.Xml.Linq;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Views.InputMethods;

namespace Android.Views
{
    public interface IViewParent { }

    public class View : Java.Lang.Object
    {
        /// <summary>
        /// A fixed screen for every view. On Android, sizes come from measuring and laying out
        /// against the real display.
        /// </summary>
        internal const int ScreenWidth = 720, ScreenHeight = 1280;
        internal int FixedWidth, FixedHeight;

        public View(Context context) => Context = context;
        public View(Context context, Android.Util.IAttributeSet? attrs) : this(context) { }
        public View(Context context, Android.Util.IAttributeSet? attrs, int defStyleAttr) : this(context) { }
        protected View(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) => Context = Android.App.Application.Context;

        public Context Context { get; }
        public int Id { get; set; }
        public IViewParent? Parent { get; internal set; }
        public View RootView => Parent is View parent ? parent.RootView : this;
        public IBinder? WindowToken => (Context as Android.App.Activity)?.Window;
        public ViewGroup.LayoutParams? LayoutParameters { get; set; }
        public bool Enabled { get; set; } = true;
        public bool Focusable { get; set; }
        public bool FocusableInTouchMode { get; set; }
        public bool FocusedByDefault { get; set; }
        public bool VerticalScrollBarEnabled { get; set; }

        /// <summary>Set by SetWidth/SetHeight, else the parent's, the screen's at the top.</summary>
        public int Width => FixedWidth > 0 ? FixedWidth : (Parent as View)?.Width ?? ScreenWidth;
        public int Height => FixedHeight > 0 ? FixedHeight : (Parent as View)?.Height ?? ScreenHeight;

        public event EventHandler? Click;

        public bool Post(Action action)
        {
            Looper.MainLooper.Post(action);
            return true;
        }

        public bool PostDelayed(Action action, long delayMillis)
        {
            Looper.MainLooper.Post(action, delayMillis);
            return true;
        }

        /// <summary>
        /// Only Focusable is checked, and no focus moves. Android also requires the view to be
        /// visible and enabled, and it moves focus to the view.
        /// </summary>
        public bool RequestFocus() => Focusable;

        public T? FindViewById<T>(int id) where T : View => Find(id) as T;

        internal virtual View? Find(int id) => Id == id ? this : null;

        /// <summary>
        /// This base view handles no key. It returns false without the listener or onKeyDown
        /// dispatch that an Android View does.
        /// </summary>
        public virtual bool DispatchKeyEvent(KeyEvent? e) => false;

        public virtual IInputConnection? OnCreateInputConnection(EditorInfo? outAttrs) => null;

        /// <summary>Starts a text action mode: its menu holds Cut, Copy, Paste and Select all, as the callback prepares it.</summary>
        public ActionMode? StartActionMode(ActionMode.ICallback callback)
        {
            var mode = new ActionMode();
            return callback.OnCreateActionMode(mode, mode.Menu) && callback.OnPrepareActionMode(mode, mode.Menu) ? mode : null;
        }
    }

    public class ViewGroup : View, IViewParent
    {
        readonly List<View> children = new();

        public ViewGroup(Context context) : base(context) { }

        public int ChildCount => children.Count;

        /// <summary>
        /// An index past the end gives null, but a negative one throws ArgumentOutOfRangeException.
        /// Android returns null for both.
        /// </summary>
        public View? GetChildAt(int index) => index < children.Count ? children[index] : null;

        /// <summary>
        /// Nothing checks that the child already has a parent. Android throws IllegalStateException
        /// in that case, while this stub just re-parents the child and adds it again.
        /// </summary>
        public void AddView(View child, LayoutParams layoutParams)
        {
            child.LayoutParameters = layoutParams;
            child.Parent = this;
            children.Add(child);
        }

        public void RemoveAllViews()
        {
            children.ForEach(c => c.Parent = null);
            children.Clear();
        }

        internal override View? Find(int id) => base.Find(id) ?? children.Select(c => c.Find(id)).FirstOrDefault(v => v != null);

        public class LayoutParams : Java.Lang.Object
        {
            public const int MatchParent = -1;
            public LayoutParams(int width, int height) => (Width, Height) = (width, height);
            public int Width { get; set; }
            public int Height { get; set; }
        }
    }

    public class LayoutInflater : Java.Lang.Object
    {
        static readonly XNamespace AndroidNs = "http://schemas.android.com/apk/res/android";
        readonly Context context;

        LayoutInflater(Context context) => this.context = context;

        public static LayoutInflater From(Context context) => new(context);

        /// <summary>Inflates the app's layout (embedded as layout/NAME.xml) whose id is R.layout.NAME.</summary>
        public View Inflate(int resource, ViewGroup? root, bool attachToRoot)
        {
            var app = Android.App.Application.Context.GetType().Assembly;
            var name = Ids(app, "Layout").First(f => (int)f.GetValue(null)! == resource).Name;
            using var stream = app.GetManifestResourceStream($"layout/{name}.xml")!;
            var view = Create(XDocument.Load(stream).Root!, Ids(app, "Id"));
            if (attachToRoot)
                root!.AddView(view, new ViewGroup.LayoutParams(-1, -1));
            return view;
        }

        static System.Reflection.FieldInfo[] Ids(System.Reflection.Assembly app, string kind) =>
            app.GetType("_Microsoft.Android.Resource.Designer.ResourceConstant+" + kind)?.GetFields() ?? [];

        View Create(XElement element, System.Reflection.FieldInfo[] ids)
        {
            // Only the element name and android:id are read. Sizes, text and every other attribute
            // are ignored, which Android's inflater would apply.
            var type = typeof(View).Assembly.GetType("Android.Widget." + element.Name.LocalName) ?? typeof(View).Assembly.GetType("Android.Views." + element.Name.LocalName)!;
            var view = (View)Activator.CreateInstance(type, context)!;
            var id = ((string?)element.Attribute(AndroidNs + "id"))?.Split('/')[1];
            if (id != null)
                view.Id = (int)ids.First(f => f.Name == id).GetValue(null)!;
            foreach (var child in element.Elements())
                ((ViewGroup)view).AddView(Create(child, ids), new ViewGroup.LayoutParams(-1, -1));
            return view;
        }
    }

    [Flags]
    public enum GravityFlags { Top = 48 }

    public enum KeyEventActions { Down = 0, Up = 1 }

    public enum Keycode { Num0 = 7, Num9 = 16, A = 29, Z = 54, Space = 62, Enter = 66, Del = 67, NumpadEnter = 160 }

    [Flags]
    public enum MetaKeyStates { None = 0, ShiftOn = 1, AltOn = 2, CtrlOn = 0x1000 }

    public class KeyEvent : Java.Lang.Object
    {
        public KeyEvent(KeyEventActions action, Keycode code) : this(0, 0, action, code, 0, MetaKeyStates.None) { }

        public KeyEvent(long downTime, long eventTime, KeyEventActions action, Keycode code, int repeat, MetaKeyStates metaState) =>
            (Action, KeyCode, MetaState) = (action, code, metaState);

        public KeyEventActions Action { get; }
        public Keycode KeyCode { get; }
        public MetaKeyStates MetaState { get; }
        public bool IsAltPressed => MetaState.HasFlag(MetaKeyStates.AltOn);
        public bool IsCtrlPressed => MetaState.HasFlag(MetaKeyStates.CtrlOn);
        public bool IsShiftPressed => MetaState.HasFlag(MetaKeyStates.ShiftOn);

        /// <summary>The char of a letter, digit, space or enter key (a letter upper case with shift), else 0.</summary>
        public int GetUnicodeChar(MetaKeyStates metaState) => KeyCode switch
        {
            >= Keycode.A and <= Keycode.Z => (metaState.HasFlag(MetaKeyStates.ShiftOn) ? 'A' : 'a') + (KeyCode - Keycode.A),
            >= Keycode.Num0 and <= Keycode.Num9 => '0' + (KeyCode - Keycode.Num0),
            Keycode.Space => ' ',
            Keycode.Enter or Keycode.NumpadEnter => '\n',
            _ => 0,
        };
    }

    public interface IMenuItem
    {
        int ItemId { get; }
        bool IsVisible { get; }
        IMenuItem SetVisible(bool visible);
    }

    public interface IMenu
    {
        IMenuItem GetItem(int index);
        IMenuItem? FindItem(int id);
    }

    public class ActionMode : Java.Lang.Object
    {
        internal ActionMode() { }

        public IMenu Menu { get; } = new TextMenu();

        public interface ICallback
        {
            bool OnActionItemClicked(ActionMode? mode, IMenuItem? item);
            bool OnCreateActionMode(ActionMode? mode, IMenu? menu);
            void OnDestroyActionMode(ActionMode? mode);
            bool OnPrepareActionMode(ActionMode? mode, IMenu? menu);
        }

        class TextMenu : IMenu
        {
            readonly List<Item> items = new[] { Android.Resource.Id.Cut, Android.Resource.Id.Copy, Android.Resource.Id.Paste, Android.Resource.Id.SelectAll }.Select(id => new Item(id)).ToList();

            public IMenuItem GetItem(int index) =>
                index >= 0 && index < items.Count ? items[index] : throw new Java.Lang.IndexOutOfBoundsException($"Index: {index}, Size: {items.Count}");

            public IMenuItem? FindItem(int id) => items.Find(i => i.ItemId == id);
        }

        class Item : IMenuItem
        {
            public Item(int id) => ItemId = id;
            public int ItemId { get; }
            public bool IsVisible { get; private set; } = true;

            public IMenuItem SetVisible(bool visible)
            {
                IsVisible = visible;
                return this;
            }
        }
    }
}

namespace Android.Widget
{
    using Android.Views;

    public class LinearLayout : ViewGroup
    {
        public LinearLayout(Context context) : base(context) { }

        public new class LayoutParams : ViewGroup.LayoutParams
        {
            public LayoutParams(int width, int height) : base(width, height) { }
        }
    }

    public class FrameLayout : ViewGroup
    {
        public FrameLayout(Context context) : base(context) { }

        public new class LayoutParams : ViewGroup.LayoutParams
        {
            public LayoutParams(int width, int height) : base(width, height) { }
            public GravityFlags Gravity { get; set; }
        }
    }

    public enum ToastLength { Short = 0, Long = 1 }

    public class Toast : Java.Lang.Object
    {
        readonly string? text;
        Toast(string? text) => this.text = text;

        /// <summary>
        /// The context and duration are ignored here. Show only writes the text to the device's
        /// output and never times it.
        /// </summary>
        public static Toast MakeText(Context? context, string? text, ToastLength duration) => new(text);

        public void Show() => Host.Show("toast: " + text);
    }
}
