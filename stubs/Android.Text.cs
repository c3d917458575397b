// Stand-in for Mono.Android's text parts: Android.Text (editable text with spans), its Method and Style, Android.Graphics,
// Android.Util, TextView and EditText of Android.Widget, and Android.Views.InputMethods (the keyboard and its input connection).
using System.Text;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Text;
using Android.Views;
using Android.Views.InputMethods;
using Java.Lang;

namespace Android.Util
{
    public interface IAttributeSet { }

    public enum ComplexUnitType { Px = 0, Dip = 1, Sp = 2 }
}

namespace Android.Graphics
{
    public readonly record struct Color(int Argb)
    {
        public Color(int r, int g, int b, int a) : this(a << 24 | r << 16 | g << 8 | b) { }
        public int ToArgb() => Argb;
        public static Color Rgb(int r, int g, int b) => new(r, g, b, 255);

        public static Color Transparent => new(0);
        public static Color Black => Rgb(0, 0, 0);
        public static Color White => Rgb(255, 255, 255);
        public static Color Gray => Rgb(128, 128, 128);
        public static Color DarkGray => Rgb(169, 169, 169);
        public static Color Red => Rgb(255, 0, 0);
        public static Color DarkRed => Rgb(139, 0, 0);
        public static Color Green => Rgb(0, 128, 0);
        public static Color DarkGreen => Rgb(0, 100, 0);
        public static Color Blue => Rgb(0, 0, 255);
        public static Color DarkBlue => Rgb(0, 0, 139);
        public static Color Cyan => Rgb(0, 255, 255);
        public static Color DarkCyan => Rgb(0, 139, 139);
        public static Color Magenta => Rgb(255, 0, 255);
        public static Color DarkMagenta => Rgb(139, 0, 139);
        public static Color Yellow => Rgb(255, 255, 0);
    }

    public class Typeface : Java.Lang.Object
    {
        /// <summary>
        /// Opening the asset only checks that it exists; the returned Typeface holds no font data,
        /// where Android loads the font from the asset.
        /// </summary>
        public static Typeface CreateFromAsset(Android.Content.Res.AssetManager mgr, string path)
        {
            mgr.Open(path).Dispose();
            return new Typeface();
        }
    }

    public class Rect : Java.Lang.Object
    {
        public int Left, Top, Right, Bottom;
        public int Width() => Right - Left;
        public int Height() => Bottom - Top;
    }

    public class Paint : Java.Lang.Object
    {
        public float TextSize { get; set; } = 14;

        /// <summary>Monospace cells: each char half the text size wide and the text size high.</summary>
        public void GetTextBounds(string text, int start, int end, Rect bounds) =>
            (bounds.Left, bounds.Top, bounds.Right, bounds.Bottom) = (0, -(int)TextSize, (int)(TextSize / 2) * (end - start), 0);
    }
}

namespace Android.Text
{
    [Flags]
    public enum InputTypes
    {
        Null = 0, ClassText = 1, MaskClass = 0xf, TextVariationVisiblePassword = 0x90, MaskVariation = 0xff0,
        TextFlagMultiLine = 0x20000, TextFlagNoSuggestions = 0x80000, MaskFlags = 0xfff000,
    }

    public enum SpanTypes { ExclusiveExclusive = 33 }

    public interface ISpanned : ICharSequence { }

    public interface IInputFilter
    {
        ICharSequence? FilterFormatted(ICharSequence? source, int start, int end, ISpanned? dest, int dstart, int dend);
    }

    public class TextChangedEventArgs : EventArgs
    {
        public TextChangedEventArgs(IEnumerable<char> text, int start, int beforeCount, int afterCount) =>
            (Text, Start, BeforeCount, AfterCount) = (text, start, beforeCount, afterCount);
        public IEnumerable<char> Text { get; }
        public int Start { get; }
        public int BeforeCount { get; }
        public int AfterCount { get; }
    }

    public class SpannableStringBuilder : Java.Lang.Object, ISpanned
    {
        readonly StringBuilder text = new();
        readonly List<(object what, int start, int end)> spans = new();
        internal event Action<int, int, int>? Changed;

        public int Length() => text.Length;

        public string SubSequence(int start, int end)
        {
            Check(start, end);
            return text.ToString(start, end - start);
        }

        /// <summary>The spans that overlap start..end.</summary>
        public object[] GetSpans(int start, int end) => spans.Where(s => s.start < end && s.end > start).Select(s => s.what).ToArray();

        public SpannableStringBuilder Replace(int start, int end, string replacement)
        {
            Check(start, end);
            text.Remove(start, end - start).Insert(start, replacement);
            for (var i = 0; i < spans.Count; i++)
                spans[i] = (spans[i].what, Move(spans[i].start, start, end, replacement.Length, true), Move(spans[i].end, start, end, replacement.Length, false));
            Changed?.Invoke(start, end - start, replacement.Length);
            return this;
        }

        public SpannableStringBuilder Insert(int where, string text) => Replace(where, where, text);
        public SpannableStringBuilder Delete(int start, int end) => Replace(start, end, "");
        public SpannableStringBuilder Append(string text) => Replace(Length(), Length(), text);
        public void Clear() => Replace(0, Length(), "");
        public void ClearSpans() => spans.Clear();

        /// <summary>
        /// The flags are ignored: every span moves as ExclusiveExclusive would, and a zero-length
        /// span is kept, where Android throws for a zero-length ExclusiveExclusive span.
        /// </summary>
        public void SetSpan(object what, int start, int end, SpanTypes flags)
        {
            Check(start, end);
            spans.RemoveAll(s => s.what == what);
            spans.Add((what, start, end));
        }

        /// <summary>Where an offset goes when start..end is replaced by length chars; a pushed offset moves past text inserted at it.</summary>
        internal static int Move(int offset, int start, int end, int length, bool push) =>
            offset > end || (push && offset == end) ? offset + length - (end - start) : offset > start ? start + length : offset;

        internal void Check(int start, int end)
        {
            if (start < 0 || end < start || end > Length())
                throw new IndexOutOfBoundsException($"{start} ... {end} is outside 0 ... {Length()}");
        }

        public override string ToString() => text.ToString();
    }
}

namespace Android.Text.Method
{
    /// <summary>
    /// The movement methods here are markers only, with none of Android's key or touch handling.
    /// </summary>
    public interface IMovementMethod { }

    public class ArrowKeyMovementMethod : Java.Lang.Object, IMovementMethod
    {
        public static IMovementMethod Instance { get; } = new ArrowKeyMovementMethod();
    }

    public class ScrollingMovementMethod : Java.Lang.Object, IMovementMethod
    {
        public static IMovementMethod Instance { get; } = new ScrollingMovementMethod();
    }
}

namespace Android.Text.Style
{
    public class ForegroundColorSpan : Java.Lang.Object
    {
        public ForegroundColorSpan(Android.Graphics.Color color) => ForegroundColor = color.ToArgb();
        public int ForegroundColor { get; }
    }

    public class BackgroundColorSpan : Java.Lang.Object
    {
        public BackgroundColorSpan(Android.Graphics.Color color) => BackgroundColor = color.ToArgb();
        public int BackgroundColor { get; }
    }
}

namespace Android.Views.InputMethods
{
    public enum ImeAction { None = 1 }

    [Flags]
    public enum ImeFlags { NoExtractUi = 0x10000000, NoAccessoryAction = 0x20000000, NoEnterAction = 0x40000000 }

    public enum ShowFlags { Implicit = 1, Forced = 2 }

    public enum HideSoftInputFlags { None = 0 }

    public class EditorInfo : Java.Lang.Object
    {
        public InputTypes InputType { get; set; }
        public ImeFlags ImeOptions { get; set; }
    }

    public class ExtractedTextRequest : Java.Lang.Object { }

    public class ExtractedText : Java.Lang.Object
    {
        public int SelectionStart { get; set; }
    }

    public interface IInputConnection
    {
        bool CommitText(string text, int newCursorPosition);
        bool DeleteSurroundingText(int beforeLength, int afterLength);
        ExtractedText? GetExtractedText(ExtractedTextRequest? request, int flags);
    }

    public class InputConnectionWrapper : Java.Lang.Object, IInputConnection
    {
        readonly IInputConnection? target;

        public InputConnectionWrapper(IInputConnection? target, bool mutable) => this.target = target;
        protected InputConnectionWrapper(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) { }

        public virtual bool CommitText(string text, int newCursorPosition) => target!.CommitText(text, newCursorPosition);
        public virtual bool DeleteSurroundingText(int beforeLength, int afterLength) => target!.DeleteSurroundingText(beforeLength, afterLength);
        public virtual ExtractedText? GetExtractedText(ExtractedTextRequest? request, int flags) => target!.GetExtractedText(request, flags);
    }

    /// <summary>The soft keyboard: the device types into the view it is shown on.</summary>
    public class InputMethodManager : Java.Lang.Object
    {
        internal static readonly InputMethodManager Instance = new();

        /// <summary>
        /// The flags are ignored: showing only records the view in Host.Keyboard and succeeds for
        /// any non-null view, where Android also needs the view to be focused.
        /// </summary>
        public bool ShowSoftInput(View? view, ShowFlags flags)
        {
            Host.Keyboard = view;
            return view != null;
        }

        public bool HideSoftInputFromWindow(IBinder? windowToken, HideSoftInputFlags flags)
        {
            if (Host.Keyboard?.WindowToken != windowToken)
                return false;
            Host.Keyboard = null;
            return true;
        }
    }
}

namespace Android.Widget
{
    using Android.Util;

    public enum BufferType { Normal = 0, Spannable = 1, Editable = 2 }

    public class TextView : View
    {
        int selectionStart, selectionEnd;

        public TextView(Context context) : base(context) => Init();
        public TextView(Context context, IAttributeSet? attrs) : base(context, attrs) => Init();
        public TextView(Context context, IAttributeSet? attrs, int defStyleAttr) : base(context, attrs, defStyleAttr) => Init();
        protected TextView(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) => Init();

        public SpannableStringBuilder EditableText { get; } = new();
        public string? Text => EditableText.ToString();
        /// <summary>
        /// Counts '\n' breaks only, with no wrapping; Android counts laid-out lines and gives 0
        /// before layout.
        /// </summary>
        public int LineCount => Text!.Count(c => c == '\n') + 1;
        public InputTypes InputType { get; set; }
        public ImeAction ImeOptions { get; set; }
        public Android.Text.Method.IMovementMethod? MovementMethod { get; set; }
        public Android.Graphics.Typeface? Typeface { get; set; }
        public Android.Graphics.Paint Paint { get; } = new();
        public ActionMode.ICallback? CustomInsertionActionModeCallback { get; set; }
        public bool IsTextSelectable { get; private set; }
        public virtual int SelectionStart => selectionStart;
        public virtual int SelectionEnd => selectionEnd;

        public event EventHandler<TextChangedEventArgs>? TextChanged;
        public event EventHandler<EditorActionEventArgs>? EditorAction;

        public int Length() => EditableText.Length();
        /// <summary>
        /// The buffer type is ignored and the text is replaced inside the same buffer, so spans
        /// already set stay and move, unlike Android's new buffer.
        /// </summary>
        public void SetText(string text, BufferType type) => EditableText.Replace(0, Length(), text);
        public void SetTextIsSelectable(bool selectable) => IsTextSelectable = selectable;
        /// <summary>
        /// These three setters do nothing here, so single-line mode, cursor visibility and the
        /// cursor drawable have no effect, unlike in Android.
        /// </summary>
        public void SetSingleLine(bool singleLine) { }
        public void SetCursorVisible(bool visible) { }
        public virtual void SetTextCursorDrawable(int textCursorDrawable) { }
        public void SetWidth(int pixels) => FixedWidth = pixels;
        public void SetHeight(int pixels) => FixedHeight = pixels;
        /// <summary>
        /// The unit is ignored and the size is stored as given; Android converts Sp and Dip sizes
        /// with the display metrics.
        /// </summary>
        public virtual void SetTextSize(ComplexUnitType unit, float size) => Paint.TextSize = size;

        protected virtual void OnSelectionChanged(int selStart, int selEnd) { }

        void Init() => EditableText.Changed += (start, before, after) =>
        {
            var old = (selectionStart, selectionEnd);
            selectionStart = SpannableStringBuilder.Move(selectionStart, start, start + before, after, true);
            selectionEnd = SpannableStringBuilder.Move(selectionEnd, start, start + before, after, true);
            TextChanged?.Invoke(this, new TextChangedEventArgs(Text!, start, before, after));
            if (old != (selectionStart, selectionEnd))
                OnSelectionChanged(selectionStart, selectionEnd);
        };

        internal void Select(int start, int end)
        {
            EditableText.Check(System.Math.Min(start, end), System.Math.Max(start, end));
            if ((start, end) == (selectionStart, selectionEnd))
                return;
            (selectionStart, selectionEnd) = (start, end);
            OnSelectionChanged(start, end);
        }

        /// <summary>What typing does: the text replaces the selection and the cursor goes after it.</summary>
        internal void Type(string text)
        {
            var (start, end) = (System.Math.Min(selectionStart, selectionEnd), System.Math.Max(selectionStart, selectionEnd));
            EditableText.Replace(start, end, text);
            Select(start + text.Length, start + text.Length);
        }

        public override bool DispatchKeyEvent(KeyEvent? e)
        {
            if (e is null || e.Action != KeyEventActions.Down || InputType == InputTypes.Null)
                return false;
            if (e.KeyCode == Keycode.Del)
            {
                if (selectionStart == selectionEnd && selectionStart > 0)
                    Select(selectionStart - 1, selectionStart);
                Type("");
                return true;
            }
            var c = e.GetUnicodeChar(e.MetaState);
            if (c != 0)
                Type(((char)c).ToString());
            return c != 0;
        }

        public override IInputConnection? OnCreateInputConnection(EditorInfo? outAttrs)
        {
            if (InputType == InputTypes.Null)
                return null;
            outAttrs!.InputType = InputType;
            return new EditableInputConnection(this);
        }

        public class EditorActionEventArgs : EventArgs
        {
            public ImeAction ActionId { get; init; }
            public bool Handled { get; set; }
        }

        class EditableInputConnection : Java.Lang.Object, IInputConnection
        {
            readonly TextView view;
            public EditableInputConnection(TextView view) => this.view = view;
            bool Editable => view.InputType != InputTypes.Null;

            /// <summary>
            /// newCursorPosition is ignored; the cursor always ends right after the committed text.
            /// </summary>
            public bool CommitText(string text, int newCursorPosition)
            {
                if (Editable)
                    view.Type(text);
                return Editable;
            }

            /// <summary>
            /// Both lengths count from the selection end, so with a selection the before-part
            /// deletes selected chars, where Android deletes before the selection start and keeps
            /// the selection.
            /// </summary>
            public bool DeleteSurroundingText(int beforeLength, int afterLength)
            {
                if (!Editable)
                    return false;
                var at = view.selectionEnd;
                view.EditableText.Delete(at, System.Math.Min(view.Length(), at + afterLength));
                view.EditableText.Delete(System.Math.Max(0, at - beforeLength), at);
                return true;
            }

            /// <summary>
            /// The request and flags are ignored and only SelectionStart is filled, where Android
            /// also returns the text and the selection end.
            /// </summary>
            public ExtractedText GetExtractedText(ExtractedTextRequest? request, int flags) => new() { SelectionStart = view.selectionStart };
        }
    }

    public class EditText : TextView
    {
        public EditText(Context context) : base(context) => InputType = InputTypes.ClassText;
        public EditText(Context context, IAttributeSet? attrs) : base(context, attrs) => InputType = InputTypes.ClassText;
        public EditText(Context context, IAttributeSet? attrs, int defStyleAttr) : base(context, attrs, defStyleAttr) => InputType = InputTypes.ClassText;
        protected EditText(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) => InputType = InputTypes.ClassText;

        public virtual void SetSelection(int index) => Select(index, index);
        public virtual void SetSelection(int start, int stop) => Select(start, stop);
    }
}
