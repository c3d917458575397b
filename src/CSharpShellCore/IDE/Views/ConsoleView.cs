/*
 * An Android multi-line text view that acts as a console. Text written from any thread goes into a
 * string queue. The queue is drained on the UI thread either by a one-shot 50 ms timer or just
 * before any cursor, color, read or clear operation. Drained text is rendered at the cursor,
 * overwriting what is there, with color spans. Read, ReadKey and ReadLine mark the cursor as
 * ReadingStartIndex, make the view editable and show the keyboard, then block the calling thread
 * on readingMre. The key dispatch, text change or editor action handlers store a result and
 * release it. Many members check MainThread.IsMainThread and otherwise marshal their work with
 * InvokeOnMainThreadAsync and block until it finishes.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Unicode;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using Android.Content;
using Android.Graphics;
using Android.OS;
using Android.Runtime;
using Android.Text;
using Android.Text.Method;
using Android.Text.Style;
using Android.Util;
using Android.Views;
using Android.Views.InputMethods;
using Android.Widget;
using AndroidX.AppCompat.Widget;
using CSharpShellCore.Common;
using Java.Lang;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace CSharpShellCore.IDE.Views;

public partial class ConsoleView : AppCompatEditText {
  /// <summary>
  /// Drawable resource id passed to SetTextCursorDrawable each time editability is switched.
  /// </summary>
  private const int CursorDrawableResId = 2131165293;

  /// <summary>
  /// Last selection accepted by OnSelectionChanged. It is restored when the selection moves before
  /// ReadingStartIndex, and ClearPrivate resets it to zero.
  /// </summary>
  private int lastSelectionStart;
  private int lastSelectionEnd;
  private bool ignoreSelectionChange;
  private int writesSinceLastForcedWait;

  /// <summary>
  /// When true during a single-key read, the key is not kept. DispatchKeyEvent consumes the event,
  /// and the TextChanged handler deletes a character that was inserted anyway.
  /// </summary>
  internal bool interceptKey;
  /// <summary>
  /// Selects a line read, which ends on Enter, a newline or the editor action, rather than a
  /// single-character read, which ends on the first key or inserted character.
  /// </summary>
  internal bool readLineMode;
  /// <summary>
  /// Character code of the last single-key read. It is set by DispatchKeyEvent from GetUnicodeChar,
  /// or by the TextChanged handler from the inserted character.
  /// </summary>
  internal int readResult;
  internal string? readLineResult;
  /// <summary>
  /// Written by the setter but overwritten by the getter, which always derives the value from
  /// InputType.
  /// </summary>
  private bool? _isEditable;
  private Typeface? _monospaceTypeface;
  private ConsoleInputConnectionWrapper? ic = null;
  private DateTime? viewCreationTime;
  /// <summary>
  /// Raised by WaitForRead just before the reading thread starts to block.
  /// </summary>
  internal event EventHandler? ReadingStarted;

  /// <summary>
  /// Flush signal. It is reset whenever text is enqueued and set after a drain or a Clear.
  /// WaitForWrite waits on it for at most 3 s.
  /// </summary>
  internal ManualResetEventSlim mre = new(false);
  /// <summary>
  /// Read completion signal. WaitForRead resets it and waits on it; NotifyReadFinished sets it.
  /// </summary>
  internal ManualResetEventSlim readingMre = new(false);

  /// <summary>
  /// Created on the first non-empty flush, reset at the start of each flush and set in that flush's
  /// finally block.
  /// </summary>
  private ManualResetEventSlim? mreProcessingWriteQueue = null;

  /// <summary>
  /// WriteToView compares the current colors with these defaults to decide whether appended text
  /// gets color spans. ResetColor restores them.
  /// </summary>
  public Android.Graphics.Color DefaultBackgroundColor = Android.Graphics.Color.Transparent;
  public Android.Graphics.Color DefaultForegroundColor = Android.Graphics.Color.White;

  /// <summary>
  /// Colors are applied as spans when text is rendered, not when it is queued, so text still in the
  /// queue takes whatever color is current at flush time.
  /// </summary>
  public Android.Graphics.Color ForegroundColor { get; set; } = Android.Graphics.Color.White;
  public Android.Graphics.Color BackgroundColor { get; set; } = Android.Graphics.Color.Transparent;

  /// <summary>
  /// Pending strings, kept in write order. Enqueue and drain happen under lock(queue); Count is
  /// read without the lock for the backpressure check.
  /// </summary>
  private volatile Queue<string> queue = new();

  private System.Timers.Timer? _queueTimer;

  /// <summary>
  /// The value returned from FilterFormatted replaces the incoming source text. A non-empty
  /// insertion becomes an empty string, so nothing is added. A deletion, whose source is empty,
  /// returns the destination range being replaced, so the deleted text stays.
  /// </summary>
  internal class UneditableInputFilter : Java.Lang.Object, IInputFilter {
    public ICharSequence? FilterFormatted(ICharSequence? src, int start, int end, ISpanned? dst, int dstart, int dend) {
      if (src!.Length() >= 1) {
        return new Java.Lang.String();
      }
      else {
        return new Java.Lang.String(dst.SubSequence(dstart, dend));
      }
    }
  } // internal class UneditableInputFilter : Java.Lang.Object, IInputFilter

  /// <summary>
  /// Wraps the input method connection so soft-keyboard deletions cannot remove text that lies
  /// before the current read's start.
  /// </summary>
  public class ConsoleInputConnectionWrapper : InputConnectionWrapper {
    private bool readFinished;
    private ConsoleView? consoleView;
    /// <summary>
    /// Falls back to 0 when the wrapper was built without a view, which allows deletion anywhere.
    /// </summary>
    private int DontDeleteBeforeIndex {
      get {
        if (consoleView is not null) {
          return consoleView.ReadingStartIndex;
        }
        else {
          return 0;
        }
      }
    }

    public ConsoleInputConnectionWrapper(IInputConnection? target, bool mutable) : base(target, mutable) {
    }

    public ConsoleInputConnectionWrapper(IInputConnection? target, ConsoleView consoleView, bool mutable) : base(target, mutable) {
      this.consoleView = consoleView;
    }

    protected ConsoleInputConnectionWrapper(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) {
    }

    /// <summary>
    /// Requests whose before and after lengths differ by more than one are reported as handled
    /// without deleting anything: (1,0) proceeds, while (2,0) is swallowed.
    /// </summary>
    public override bool DeleteSurroundingText(int beforeLength, int afterLength) {
      if (beforeLength - afterLength > 1 || afterLength - beforeLength > 1) {
        return true;
      }

      try {
        // If the extracted text is null, the comparison below is false and the deletion proceeds.
        // An exception here also lets it proceed.
        var selectionStart = GetExtractedText(new ExtractedTextRequest(), 0)?.SelectionStart;
        var index = DontDeleteBeforeIndex;

        // A cursor at or before the read start would delete prompt or output text, so the request
        // is swallowed.
        if (selectionStart <= index) {
          return true;
        }
      }
      catch { }

      return base.DeleteSurroundingText(beforeLength, afterLength);
    }
  }

  /// <summary>
  /// Every constructor, including the JNI one, runs the same Initialize.
  /// </summary>
  public ConsoleView(Context context, IAttributeSet attrs) : base(context, attrs) {
    Initialize();
  }

  public ConsoleView(Context context, IAttributeSet attrs, int defStyle) : base(context, attrs, defStyle) {
    Initialize();
  }

  protected ConsoleView(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) {
    Initialize();
  }

  public ConsoleView(Context context) : base(context) {
    Initialize();
  }

  /// <summary>
  /// Sets the view up as a selectable, non-editable multi-line console with an empty buffer. It
  /// then hooks the editor action, text change and click handlers and applies the monospace font.
  /// Failures in the setup block are ignored.
  /// </summary>
  private void Initialize() {

    try {
      try {
        ImeOptions = ImeAction.None;
      }
      catch { }

      viewCreationTime = DateTime.UtcNow;

      Enabled = true;

      try {
        FocusedByDefault = false;
        SetTextIsSelectable(true);
      }
      catch { }

      SetCursorVisible(false);
      SetCursorVisible(true);

      // The setter posts its UI changes, so they take effect only after the constructor returns
      // and the posted action runs.
      IsEditable = false;

      SetText(string.Empty, BufferType.Spannable);
      SetSingleLine(false);
    }
    catch { }

    try {
      CustomInsertionActionModeCallback = new CustomActionModeCallback();
    }
    catch { }

    // Only ImeAction.None ends a read here. The line runs from ReadingStartIndex to the cursor,
    // which is taken before the newline is written, so it excludes that newline.
    EditorAction += (s, e) => {
      // Only interested when in reading mode
      if (!IsReading) {
        return;
      }

      if (e.ActionId == ImeAction.None) {
        e.Handled = true;

        // Extract whole line from EditText
        readLineResult = EditableText.SubSequence(ReadingStartIndex, CursorPosition);

        if (readLineMode) {
          // Add the ending newline char
          WriteToView("\n");
        }

        NotifyReadFinished();
      }
    };

    VerticalScrollBarEnabled = true;

    MovementMethod = ArrowKeyMovementMethod.Instance;

    InitFont();

    TextChanged += ConsoleView_TextChanged;
    Click += ConsoleView_Click;
  }

  /// <summary>
  /// Releases the thread blocked in WaitForRead. Exceptions from Set are ignored.
  /// </summary>
  void NotifyReadFinished() {
    try {
      readingMre.Set();
    }
    catch { }
  }

  /// <summary>
  /// Focuses and forces the keyboard only while the view accepts input, that is while InputType is
  /// not Null.
  /// </summary>
  private void ConsoleView_Click(object? sender, EventArgs e) {
    if (InputType != InputTypes.Null) {
      Focus();
      KeyboardUtils.ShowKeyboard(Context!, this, ShowFlags.Forced);
    }
  }

  /// <summary>
  /// Runs only during a read and only when text grew. e.Start is the index of the first inserted
  /// character.
  /// </summary>
  private void ConsoleView_TextChanged(object? sender, Android.Text.TextChangedEventArgs e) {
    if (IsReading && e.BeforeCount < e.AfterCount) {
      var newChar = e.Text.ElementAt(e.Start);

      if (readLineMode) {
        if (newChar == '\n') {
          // Extract whole line from EditText
          readLineResult = Text!.Substring(ReadingStartIndex, CursorPosition - ReadingStartIndex);
          NotifyReadFinished();
        }
      }
      else {
        readResult = newChar;

        if (interceptKey) {
          // Remove the intercepted char
          Post(() => {
            // Posted so the deletion happens after the current text change finishes. The reader is
            // signalled before the character is gone.
            EditableText.Delete(ReadingStartIndex, ReadingStartIndex + 1);
          });

          NotifyReadFinished();

          return;
        }
        else {
          NotifyReadFinished();
        }
      }
    }
  }

  private void InitFont() {
    Typeface = MonospaceTypeface;
  }

  /// <summary>
  /// Hides the base Focus so the view is made focusable in touch mode and shows its cursor before
  /// focus is requested.
  /// </summary>
  public new bool Focus() {
    try {
      Focusable = true;
      FocusableInTouchMode = true;
    }
    catch { }

    try {
      SetCursorVisible(true);
    }
    catch { }

    return base.RequestFocus();
  }

  /// <summary>
  /// On Android Q and later the platform setter is used. Earlier versions have no public setter, so
  /// reflection writes TextView's private mCursorDrawableRes field. Reflection failures are ignored
  /// and leave the cursor unchanged.
  /// </summary>
  public override void SetTextCursorDrawable(int textCursorDrawable) {
    if (Build.VERSION.SdkInt >= BuildVersionCodes.Q) {
      base.SetTextCursorDrawable(textCursorDrawable);
      return;
    }

    try {
      var fCursorDrawableRes = Java.Lang.Class.FromType(typeof(TextView)).GetDeclaredField("mCursorDrawableRes");

      fCursorDrawableRes.Accessible = true;

      fCursorDrawableRes.Set(this, new Java.Lang.Integer(textCursorDrawable));
    }
    catch (System.Exception) {
    }
  }

  /// <summary>
  /// The getter reads InputType, while the setter changes it only in a posted action. Reading
  /// IsEditable right after setting it therefore returns the old value until that action runs.
  /// </summary>
  public bool IsEditable {
    get {
      _isEditable = InputType != InputTypes.Null;
      return _isEditable.Value;
    }

    set {
      _isEditable = value;

      // Not editable: InputType Null blocks keyboard input, and the insertion menu shows Paste and
      // Cut.
      if (!value) {
        Post(() => {
          try {
            InputType = InputTypes.Null;
          }
          catch (System.Exception) { }

          try {
            SetSingleLine(false);
          }
          catch { }

          SetTextCursorDrawable(CursorDrawableResId);

          try {
            Focusable = true;
            FocusableInTouchMode = true;
          }
          catch { }

          SetCursorVisible(true);

          try {
            ((CustomActionModeCallback)CustomInsertionActionModeCallback).ShouldShowPasteAndCut = true;
          }
          catch { }

          Post(InitFont);
        });

        return;
      }

      // Editable: multi-line text without suggestions, and Paste and Cut are hidden from the
      // insertion menu.
      Post(() => {
        try {
          InputType = (InputTypes.ClassText | InputTypes.TextFlagMultiLine | InputTypes.TextFlagNoSuggestions);
        }
        catch (System.Exception) { }

        try {
          SetSingleLine(false);
        }
        catch { }

        SetTextCursorDrawable(CursorDrawableResId);

        try {
          Focusable = true;
          FocusableInTouchMode = true;
        }
        catch { }

        SetCursorVisible(true);

        try {
          ((CustomActionModeCallback)CustomInsertionActionModeCallback).ShouldShowPasteAndCut = false;
        }
        catch { }

        Post(InitFont);
      });
    }
  }

  /// <summary>
  /// True from the start of a read until WaitForRead returns. While false, DispatchKeyEvent
  /// consumes every key event.
  /// </summary>
  public bool IsReading { get; set; }

  /// <summary>
  /// Buffer offset where the current read's input begins. Backspace and IME deletions at or before
  /// it are blocked.
  /// </summary>
  public int ReadingStartIndex { get; set; }

  /// <summary>
  /// Moved by OnSelectionChanged as the cursor advances. ReadLine uses it as the end of the entered
  /// line.
  /// </summary>
  public int ReadingEndIndex { get; set; }

  /// <summary>
  /// Create and prepare return true so the insertion menu appears, and prepare toggles Paste and
  /// Cut. Item clicks return false, so this callback leaves them unhandled. A missing menu item is
  /// ignored.
  /// </summary>
  internal class CustomActionModeCallback : Java.Lang.Object, ActionMode.ICallback {
    public bool ShouldShowPasteAndCut { get; set; }

    public bool OnActionItemClicked(ActionMode? mode, IMenuItem? item) {
      return false;
    }

    public bool OnCreateActionMode(ActionMode? mode, IMenu? menu) {
      return true;
    }

    public void OnDestroyActionMode(ActionMode? mode) {
    }

    public bool OnPrepareActionMode(ActionMode? mode, IMenu? menu) {
      try {
        menu!.FindItem(Android.Resource.Id.Paste)!.SetVisible(ShouldShowPasteAndCut);
        menu!.FindItem(Android.Resource.Id.Cut)!.SetVisible(ShouldShowPasteAndCut);
      }
      catch { }

      return true;
    }
  }

  /// <summary>
  /// Loaded from the app assets on first use, then cached for the life of the view.
  /// </summary>
  public Typeface MonospaceTypeface {
    get {
      if (_monospaceTypeface == null) {
        _monospaceTypeface = Typeface.CreateFromAsset(Context!.Assets!, "fonts/UbuntuMono-R.ttf");
      }

      return _monospaceTypeface;
    }
  }

  /// <summary>
  /// Columns are the view width in pixels divided by the pixel width of the glyph "a": 1080 px and
  /// 18 px give 60. Off the UI thread this blocks until the UI thread computes it.
  /// </summary>
  public int WindowWidth {
    get {
      if (MainThread.IsMainThread) {
        return Width / GetFontSize().width;
      }
      else {
        return MainThread.InvokeOnMainThreadAsync(() => {
          return Width / GetFontSize().width;
        }).Result;
      }
    }
  }

  /// <summary>
  /// Rows use the parent's height, not this view's, divided by the glyph height.
  /// </summary>
  public int WindowHeight {
    get {
      if (MainThread.IsMainThread) {
        return ((Android.Views.View)Parent!).Height / GetFontSize().height;
      }
      else {
        return MainThread.InvokeOnMainThreadAsync(() => {
          return ((Android.Views.View)Parent!).Height / GetFontSize().height;
        }).Result;
      }
    }
  }

  /// <summary>
  /// Sizes the view in pixels as one glyph cell times the number of columns and rows.
  /// </summary>
  public void SetWindowSize(int widthCols, int heightRows) {
    if (MainThread.IsMainThread) {
      SetWindowSizePrivate(widthCols, heightRows);
    }
    else {
      MainThread.InvokeOnMainThreadAsync(() => {
        SetWindowSizePrivate(widthCols, heightRows);
      }).Wait();
    }
  }

  private void SetWindowSizePrivate(int widthCols, int heightRows) {
    var fontSize = GetFontSize();

    SetWidth(fontSize.width * widthCols);
    SetHeight(fontSize.height * heightRows);
  }

  /// <summary>
  /// Measures the tight pixel bounds of "a" with the current Paint. The tuple order is (height,
  /// width).
  /// </summary>
  public (int height, int width) GetFontSize() {
    // Get real font width and height
    var r = new Android.Graphics.Rect();
    Paint.GetTextBounds("a", 0, 1, r);
    var height = r.Height(); // here's your height
    var width = r.Width();   // here's your width

    return (height, width);

  }

  /// <summary>
  /// Offset of the selection start, with 0 when there is no selection.
  /// </summary>
  public int CursorPosition {
    get {
      var pos = SelectionStart;

      if (pos != -1) {
        return pos;
      }
      else {
        return 0;
      }
    }
  }

  /// <summary>
  /// Android reports -1 when there is no selection; this override reports 0 instead, so callers can
  /// use the value as an index.
  /// </summary>
  public override int SelectionStart {
    get {
      var pos = base.SelectionStart;

      if (pos != -1) {
        return pos;
      }
      else {
        return 0;
      }
    }
  }

  public override int SelectionEnd {
    get {
      var pos = base.SelectionEnd;

      if (pos != -1) {
        return pos;
      }
      else {
        return 0;
      }
    }
  }

  /// <summary>
  /// Flushes queued writes first so the column reflects text that has been written but not yet
  /// rendered.
  /// </summary>
  public int CursorLeft {
    get {
      ProcessWriteQueue();

      var text = Text!;

      var pos = CursorPosition;

      try {
        return GetFromPosUnsafe(text, pos).col;
      }
      catch (System.Exception) {
        // If GetFromPosUnsafe throws, the text is scanned instead: newlines are counted until the
        // cursor row is reached, and the distance from that point to the cursor is returned. If
        // the row is never reached, the result is 0.
        var line = CursorTop;
        // If getting from position throw, count line/col manually 
        {
          var col = 0;
          int curline = 0;
          for (int i = 0; i < text.Length; ++i) {
            if (text[i] == '\n') {
              curline++;
            }

            if (curline == line) {
              for (int j = i; j < text.Length; j++) {
                if (j == pos) {
                  return j - i;
                }
              }
            }
          } // for (int i = 0; i < text.Length; ++i) 

          return 0;
        }
      }
    }

    set {
      ProcessWriteQueue();

      // Keeps the current row and moves to the new column. Missing text is padded by
      // GetFromLineCol.
      SetCursorPosition(CursorTop, value);
    }
  }

  public int CursorTop {
    get {
      ProcessWriteQueue();

      var text = Text!;

      var pos = CursorPosition;

      try {
        return GetFromPosUnsafe(text, pos).row;
      }
      catch (System.Exception) {
        // If getting from position throw, count line/col manually 
        {
          // Counts newlines up to and including the cursor index. In "ab\ncd" with the cursor at
          // 4, the newline at 2 is counted and the row is 1.
          int row = 0;
          for (int i = 0; i < text.Length; ++i) {
            if (text[i] == '\n') {
              row++;
            }

            if (i >= pos) {
              break;
            }
          } // for (int i = 0; i < text.Length; ++i) 

          return row;
        }
      }
    }

    set {
      ProcessWriteQueue();

      SetCursorPosition(value, CursorLeft);
    }
  }

  /// <summary>
  /// Modifier state of the last key event seen during a single-key read. All three are cleared when
  /// each read starts.
  /// </summary>
  public bool WasAltPressed { get; private set; }

  public bool WasCtrlPressed { get; private set; }

  public bool WasShiftPressed { get; private set; }

  /// <summary>
  /// Adds extra lines and cols if needed
  /// </summary>
  private int GetFromLineCol(int line, int col) {
    // Walks the text counting rows, and columns only on the target row. It returns at once if that
    // cell exists. Otherwise i stops at the newline ending the target row, or at the end of the
    // text, and padding is inserted there.
    int curline = 0;
    int curcol = 0;

    var text = Text!;

    int i;
    for (i = 0; i < text.Length; ++i) {
      if (text[i] == '\n') {
        if (curline == line) {
          break;
        }
        else {
          curline++;
        }
      }
      else {
        if (curline == line) {
          if (curcol == col) {
            return i;
          }
          curcol++;
        }
      }
    }

    if (curline < line) {
      // Add needed lines

      IEnumerable<char> lines = Enumerable.Repeat('\n', line - curline);

      if (MainThread.IsMainThread) {
        EditableText.Insert(i, string.Join(string.Empty, lines));
      }
      else {
        MainThread.InvokeOnMainThreadAsync(() => {
          return EditableText.Insert(i, string.Join(string.Empty, lines));
        }).Wait();
      }

      i += line - curline;
    }

    if (curcol < col) {
      // Add needed cols

      IEnumerable<char> spaces = Enumerable.Repeat(' ', col - curcol);

      if (MainThread.IsMainThread) {
        EditableText.Insert(i, string.Join(string.Empty, spaces));
      }
      else {
        MainThread.InvokeOnMainThreadAsync(() => {
          return EditableText.Insert(i, string.Join(string.Empty, spaces));
        }).Wait();
      }

      i += col - curcol;
    }

    return i;
  }

  /// <summary>
  /// DarkYellow has no named Android color, so it is built from RGB. Any value not listed maps to
  /// Transparent.
  /// </summary>
  private Android.Graphics.Color ConsoleColorToAndroidColor(ConsoleColor color) {
    switch (color) {
      case ConsoleColor.Blue:
        return Android.Graphics.Color.Blue;
      case ConsoleColor.Cyan:
        return Android.Graphics.Color.Cyan;
      case ConsoleColor.DarkBlue:
        return Android.Graphics.Color.DarkBlue;
      case ConsoleColor.DarkCyan:
        return Android.Graphics.Color.DarkCyan;
      case ConsoleColor.DarkGray:
        return Android.Graphics.Color.DarkGray;
      case ConsoleColor.DarkGreen:
        return Android.Graphics.Color.DarkGreen;
      case ConsoleColor.DarkMagenta:
        return Android.Graphics.Color.DarkMagenta;
      case ConsoleColor.DarkRed:
        return Android.Graphics.Color.DarkRed;
      case ConsoleColor.DarkYellow:
        return Android.Graphics.Color.Rgb(0xcc, 0xcc, 0x00); // Dark Yellow as #cccc00
      case ConsoleColor.Gray:
        return Android.Graphics.Color.Gray;
      case ConsoleColor.Green:
        return Android.Graphics.Color.Green;
      case ConsoleColor.Magenta:
        return Android.Graphics.Color.Magenta;
      case ConsoleColor.Red:
        return Android.Graphics.Color.Red;
      case ConsoleColor.White:
        return Android.Graphics.Color.White;
      case ConsoleColor.Yellow:
        return Android.Graphics.Color.Yellow;
      case ConsoleColor.Black:
        return Android.Graphics.Color.Black;
      default:
        return Android.Graphics.Color.Transparent;
    }
  }

  /// <summary>
  /// Only exact matches are recognised. Any other color, including custom RGB colors and the
  /// default Transparent background, is reported as Black.
  /// </summary>
  private ConsoleColor AndroidColorToConsoleColor(Android.Graphics.Color color) {
    if (color == Android.Graphics.Color.Blue) {
      return ConsoleColor.Blue;
    }
    else if (color == Android.Graphics.Color.Cyan) {
      return ConsoleColor.Cyan;
    }
    else if (color == Android.Graphics.Color.DarkBlue) {
      return ConsoleColor.DarkBlue;
    }
    else if (color == Android.Graphics.Color.DarkCyan) {
      return ConsoleColor.DarkCyan;
    }
    else if (color == Android.Graphics.Color.DarkGray) {
      return ConsoleColor.DarkGray;
    }
    else if (color == Android.Graphics.Color.DarkGreen) {
      return ConsoleColor.DarkGreen;
    }
    else if (color == Android.Graphics.Color.DarkMagenta) {
      return ConsoleColor.DarkMagenta;
    }
    else if (color == Android.Graphics.Color.DarkRed) {
      return ConsoleColor.DarkRed;
    }
    else if (color == Android.Graphics.Color.Rgb(0xcc, 0xcc, 0x00)) { // Dark Yellow as #cccc00
      return ConsoleColor.DarkYellow;
    }
    else if (color == Android.Graphics.Color.Gray) {
      return ConsoleColor.Gray;
    }
    else if (color == Android.Graphics.Color.Green) {
      return ConsoleColor.Green;
    }
    else if (color == Android.Graphics.Color.Magenta) {
      return ConsoleColor.Magenta;
    }
    else if (color == Android.Graphics.Color.Red) {
      return ConsoleColor.Red;
    }
    else if (color == Android.Graphics.Color.White) {
      return ConsoleColor.White;
    }
    else if (color == Android.Graphics.Color.Yellow) {
      return ConsoleColor.Yellow;
    }
    else {
      return ConsoleColor.Black;
    }
  }

  public ConsoleColor ForegroundColorAsConsoleColor() {
    return AndroidColorToConsoleColor(ForegroundColor);
  }

  public ConsoleColor BackgroundColorAsConsoleColor() {
    return AndroidColorToConsoleColor(BackgroundColor);
  }

  /// <summary>
  /// Flushes first because colors are applied at render time; text queued before this call keeps
  /// the old color.
  /// </summary>
  public void SetBackgroundConsoleColor(ConsoleColor color) {
    ProcessWriteQueue();

    BackgroundColor = ConsoleColorToAndroidColor(color);
  }

  public void SetForegroundConsoleColor(ConsoleColor color) {
    ProcessWriteQueue();

    ForegroundColor = ConsoleColorToAndroidColor(color);
  }

  /// <summary>
  /// Arbitrary RGBA colors can be set here, but the ConsoleColor getters report them as Black
  /// unless they equal one of the mapped colors.
  /// </summary>
  public void SetBackgroundConsoleColor(byte r, byte g, byte b, byte a = 255) {
    ProcessWriteQueue();

    BackgroundColor = new Android.Graphics.Color(r, g, b, a);
  }

  public void SetForegroundConsoleColor(byte r, byte g, byte b, byte a = 255) {
    ProcessWriteQueue();

    ForegroundColor = new Android.Graphics.Color(r, g, b, a);
  }

  public void ResetColor() {
    ProcessWriteQueue();

    BackgroundColor = DefaultBackgroundColor;
    ForegroundColor = DefaultForegroundColor;
  }

  /// <summary>
  /// Replaces the class, variation and flag bits the base reported with multi-line text, no
  /// suggestions and the visible-password variation. It also removes the keyboard's enter action,
  /// accessory action and full-screen extract UI.
  /// </summary>
  public override IInputConnection? OnCreateInputConnection(EditorInfo? outAttrs) {
    var res = base.OnCreateInputConnection(outAttrs);

    outAttrs!.InputType &= ~InputTypes.MaskClass;
    outAttrs!.InputType &= ~InputTypes.MaskVariation;
    outAttrs!.InputType &= ~InputTypes.MaskFlags;

    outAttrs!.InputType |= InputTypes.ClassText;
    outAttrs!.InputType |= InputTypes.TextFlagMultiLine;
    outAttrs!.InputType |= InputTypes.TextFlagNoSuggestions;
    outAttrs!.InputType |= InputTypes.TextVariationVisiblePassword;

    outAttrs.ImeOptions |= ImeFlags.NoEnterAction;
    outAttrs.ImeOptions |= ImeFlags.NoAccessoryAction;
    outAttrs.ImeOptions |= ImeFlags.NoExtractUi;

    if (res is null) {
      return null;
    }

    // The wrapper keeps IME deletions from reaching text before ReadingStartIndex.
    ic = new ConsoleInputConnectionWrapper(res, this, false);

    return ic;
  }

  /// <summary>
  /// (0,0) goes straight to offset 0. Any other cell goes through GetFromLineCol, which may pad the
  /// text with newlines and spaces.
  /// </summary>
  public void SetCursorPosition(int row, int col) {
    ProcessWriteQueue();

    if (row == 0 && col == 0) {
      SetSelection(0);
      return;
    }

    if (MainThread.IsMainThread) {
      SetSelection(GetFromLineCol(row, col));
    }
    else {
      MainThread.InvokeOnMainThreadAsync(() => {
        SetSelection(GetFromLineCol(row, col));
      }).ConfigureAwait(false).GetAwaiter().GetResult();
    }
  }

  public override void SetSelection(int start, int stop) {
    if (MainThread.IsMainThread) {
      base.SetSelection(start, stop);
    }
    else {
      MainThread.InvokeOnMainThreadAsync(() => {
        base.SetSelection(start, stop);
      }).Wait();
    }
  }

  /// <summary>
  /// A negative index is clamped to 0. An index past the text falls back to the end when the
  /// platform throws IndexOutOfBoundsException. Off the UI thread the call blocks until it is done.
  /// </summary>
  public override void SetSelection(int index) {
    try {
      if (index < 0) {
        index = 0;
      }

      if (MainThread.IsMainThread) {
        try {
          base.SetSelection(index);
        }
        catch (IndexOutOfBoundsException) {
          base.SetSelection(Length());
        }
      }
      else {
        MainThread.InvokeOnMainThreadAsync(() => {
          try {
            base.SetSelection(index);
          }
          catch (IndexOutOfBoundsException) {
            base.SetSelection(Length());
          }
        }).Wait();
      }
    }
    catch (System.Exception) {
      throw;
    }
  }

  /// <summary>
  /// Only while editable. It keeps ReadingEndIndex following the cursor and pushes the cursor back
  /// when it moves before the read start.
  /// </summary>
  protected override void OnSelectionChanged(int selStart, int selEnd) {
    if (IsEditable) {
      if (ignoreSelectionChange) {
        ignoreSelectionChange = false;
        if (!readLineMode && selStart != ReadingStartIndex) {
          ignoreSelectionChange = true;
          Post(() => {
            SetSelection(ReadingStartIndex, ReadingStartIndex);
          });
          return;
        }

        if (selStart < ReadingStartIndex) {
          ignoreSelectionChange = true;
          Post(() => {
            SetSelection(lastSelectionStart, lastSelectionEnd);
          });
          return;
        }
      }

      // With Length 20, ReadingEndIndex 12 and the cursor moved to 15, the end becomes 15. It is
      // capped at Length-1 when the old end already exceeds that.
      if (selStart > ReadingEndIndex) {
        var newPos = Length();
        if (newPos != 0) {
          newPos -= 1;
        }

        if (ReadingEndIndex > newPos) {
          ReadingEndIndex = newPos;
        }
        else {
          ReadingEndIndex = selStart;
        }
      }
      else {
        // Moving before the read start restores the previous selection. Returning early leaves
        // lastSelection unchanged.
        if (selStart < ReadingStartIndex) {
          Post(() => {
            SetSelection(lastSelectionStart, lastSelectionEnd);
          });
          return;
        }
        else if (ReadingEndIndex > Length() - 1) {
          // Back space
          ReadingEndIndex = Length();
        }
      }
    }

    // Saved only for accepted positions, so a later rejection can return here.
    lastSelectionStart = selStart;
    lastSelectionEnd = selEnd;

    base.OnSelectionChanged(selStart, selEnd);
  }

  /// <summary>
  /// Outside a read, every key event is consumed, so hardware keys do nothing.
  /// </summary>
  public override bool DispatchKeyEvent(KeyEvent? e) {
    if (!IsReading) {
      return true;
    }

    if (e!.Action == KeyEventActions.Down && e!.KeyCode == Keycode.Del && IsEditable && CursorPosition == ReadingStartIndex) {
      // Prevent backspace when at reading start
      return true;
    }

    if (IsReading) {
      // Enter is consumed here rather than inserted by the view. WriteToView then writes the
      // newline at the cursor after the line has been captured.
      if (readLineMode && e!.Action == KeyEventActions.Down) {
        // Listen for <enter>
        if (e.KeyCode == Keycode.Enter || e.KeyCode == Keycode.NumpadEnter) {
          readLineResult = EditableText.SubSequence(ReadingStartIndex, CursorPosition);

          // Add the ending newline char
          WriteToView("\n");

          NotifyReadFinished();

          return true;
        }
      }

      // The finally block stores the character and signals the reader for every dispatched event,
      // including key-up, and also when the intercept branch returns early.
      if (!readLineMode) {
        try {
          WasAltPressed = e!.IsAltPressed;
          WasCtrlPressed = e!.IsCtrlPressed;
          WasShiftPressed = e!.IsShiftPressed;

          if (interceptKey) {
            return true;
          }
        }
        finally {
          readResult = e!.GetUnicodeChar(e.MetaState);

          NotifyReadFinished();
        }
      }
    }

    return base.DispatchKeyEvent(e);
  }

  /// <summary>
  /// Writes synchronously rather than through the queue. A ThreadInterruptedException raised while
  /// the call is blocked on the UI thread ends the write silently.
  /// </summary>
  public void WriteLine(string? text) {
    try {
      if (text is null) {
        return;
      }

      Write(text + "\n");
    }
    catch (ThreadInterruptedException) {
    }
  }

  /// <summary>
  /// Created on first use as a one-shot (AutoReset false) 50 ms timer that is already enabled.
  /// Elapsed runs on a pool thread and flushes. Because an already running timer is not restarted,
  /// a burst of writes is flushed about 50 ms after its first write.
  /// </summary>
  private System.Timers.Timer QueueTimer {
    get {
      if (_queueTimer != null) {
        return _queueTimer;
      }

      _queueTimer = new System.Timers.Timer();
      _queueTimer.Interval = 50;
      _queueTimer.Elapsed += (a, b) => {
        ProcessWriteQueue();
      };
      _queueTimer.AutoReset = false;
      _queueTimer.Enabled = true;

      return _queueTimer;
    }
  }

  /// <summary>
  /// Stores the raw size passed to SetTextSize, whatever unit it was given in.
  /// </summary>
  public float TextSizeSp { get; private set; }

  /// <summary>
  /// Interrupts the thread from a pool task, up to twice, 100 ms apart, without blocking the
  /// caller. If an attempt throws, one more interrupt is tried after another 100 ms.
  /// </summary>
  private void TerminateCurrentThread(System.Threading.Thread thread) {
    Task.Run(async () => {
      try {
        if (thread.IsAlive) {
          thread.Interrupt();
        }

        await Task.Delay(100);

        if (thread.IsAlive) {
          thread.Interrupt();
        }
      }
      catch {
        try {
          await Task.Delay(100);

          if (thread.IsAlive) {
            thread.Interrupt();
          }
        }
        catch { }
      }
    });
  }

  /// <summary>
  /// Stops the timer, then drains every queued string in order on the UI thread under the queue
  /// lock, and sets mre afterwards. When called from a background thread, it blocks until rendering
  /// is done.
  /// </summary>
  private void ProcessWriteQueue() {
    try {
      QueueTimer.Enabled = false;

      if (queue.Count == 0) {
        return;
      }

      if (mreProcessingWriteQueue is null) {
        mreProcessingWriteQueue = new(false);
      }
      else {
        mreProcessingWriteQueue.Reset();
      }

      if (MainThread.IsMainThread) {
        lock (queue) {
          while (queue.TryDequeue(out var text)) {
            ProcessText(text);
          }

          mre.Set();
        }
      }
      else {
        MainThread.InvokeOnMainThreadAsync(() => {
          lock (queue) {
            while (queue.TryDequeue(out var text)) {
              ProcessText(text);
            }

            mre.Set();
          }
        }).Wait();
      }
    }
    finally {
      try {
        mreProcessingWriteQueue!.Set();
      }
      catch { }
    }
  }

  /// <summary>
  /// Backpressure: with more than 30 strings pending, the caller flushes synchronously and pauses 3
  /// ms before adding more.
  /// </summary>
  public void QueueWrite(string? text) {
    if (queue.Count > 30) {
      ProcessWriteQueue();

      Task.Delay(3).Wait();
    }

    if (string.IsNullOrEmpty(text)) {
      return;
    }

    // During a read the queue is bypassed, because Write must also move ReadingStartIndex past the
    // new text.
    if (IsEditable) {
      Write(text);
      return;
    }

    lock (queue) {
      queue.Enqueue(text);
      mre.Reset();
    }

    if (!QueueTimer.Enabled) {
      QueueTimer.Enabled = true;
    }
  }

  /// <summary>
  /// Unlike QueueWrite, an empty string is accepted here and queues a lone "\n".
  /// </summary>
  public void QueueWriteLine(string? text) {
    if (queue.Count > 30) {
      ProcessWriteQueue();

      Task.Delay(3).Wait();
    }

    if (text is null) {
      return;
    }

    if (IsEditable) {
      WriteLine(text);
      return;
    }

    lock (queue) {
      queue.Enqueue(text + "\n");
      mre.Reset();
    }

    if (!QueueTimer.Enabled) {
      QueueTimer.Enabled = true;
    }
  }

  /// <summary>
  /// Synchronous write. During a read, readStart is the old read start plus the written length,
  /// leaving out one trailing newline: a start of 10 and "ab\n" give 12.
  /// </summary>
  public void Write(string? text) {
    if (string.IsNullOrEmpty(text)) {
      return;
    }

    if (MainThread.IsMainThread) {
      if (IsEditable) {
        var readStart = ReadingStartIndex + (text.EndsWith('\n') ? text.Length - 1 : text.Length);

        // On the UI thread the read start is set to the cursor before the text is written, and the
        // cursor is moved to readStart afterwards.
        ReadingStartIndex = CursorPosition;

        ProcessText(text);

        SetSelection(readStart);
      }
      else {
        ProcessText(text);
      }
    }
    else {
      if (IsEditable) {
        var readStart = ReadingStartIndex + (text.EndsWith('\n') ? text.Length - 1 : text.Length);

        MainThread.InvokeOnMainThreadAsync(() => {
          ProcessText(text);
        }).Wait();

        // Adjust the read position
        SetSelection(readStart);

        // On a background thread the text is written first, then the cursor moves to readStart and
        // becomes the new read start.
        ReadingStartIndex = CursorPosition;
      }
      else {
        MainThread.InvokeOnMainThreadAsync(() => {
          ProcessText(text);
        }).Wait();
      }
    }
  }

  public override void SetTextSize(ComplexUnitType unit, float size) {
    if (MainThread.IsMainThread) {
      TextSizeSp = size;

      base.SetTextSize(unit, size);
    }
    else {
      MainThread.InvokeOnMainThreadAsync(() => {
        TextSizeSp = size;

        base.SetTextSize(unit, size);
      }).Wait();
    }
  }

  /// <summary>
  /// Backspace handling. A single "\b", or a string made only of backspaces, deletes that many
  /// characters before the cursor; errors such as being at the start of the text are ignored.
  /// </summary>
  private void ProcessText(string text) {
    if (text == "\b") {
      try {
        EditableText.Delete(CursorPosition - 1, CursorPosition);
      }
      catch { }
    }
    else if (text.Contains("\b")) {
      if (text.Length == text.Count(x => x == '\b')) {
        // If the whole string consists of just backspace chars
        try {
          EditableText.Delete(CursorPosition - text.Count(x => x == '\b'), CursorPosition);
        }
        catch { }
      }
      else {
        // In mixed text a backspace removes the last buffered character, or deletes before the
        // cursor when the buffer is empty. The buffer is flushed at each backspace and at the end:
        // "ab\bc" writes "a" and then "c".
        var sb = new System.Text.StringBuilder();
        foreach (var ch in text) {
          if (ch == '\b') {
            try {
              sb.Remove(sb.Length - 1, 1);
            }
            catch {
              // Remove char at cursor position
              try {
                EditableText.Delete(CursorPosition - 1, CursorPosition);
              }
              catch { }
            }

            if (sb.Length != 0){
              WriteToView(sb.ToString());
              sb.Clear();
            }
          }
          else {
            sb.Append(ch);
          }
        }

        if (sb.Length != 0) {
          WriteToView(sb.ToString());
        }
      }
    }
    else {
      WriteToView(text);
    }
  }

  /// <summary>
  /// Terminal-style rendering at the cursor. Text is inserted when the cursor is on the last
  /// character and appended at the end or into an empty buffer. It overwrites in place when it
  /// fits, and pads with spaces first when it runs past the end. The cursor then moves to the end
  /// of the written text.
  /// </summary>
  private void WriteToView(string text) {
    var start = CursorPosition;
    var end = start + text.Length;

    var editableTextLength = EditableText.Length();

    var customize = false;

    // With "hello" and the cursor at 4, writing "X" inserts it, giving "hellXo".
    if (start == editableTextLength - 1) {
      // Insert
      EditableText.Insert(start, text);

      customize = true;
    }
    else if (end <= editableTextLength) {
      // Replace

      customize = true;

      var beforeLineCount = LineCount;

      EditableText.Replace(start, end, text);

      var afterLineCount = LineCount;

      // LineCount counts laid-out lines. If overwriting removed a line break, a newline is
      // reinserted after the written text, and end moves past it.
      if (beforeLineCount > afterLineCount) {
        // Add removed newline char
        EditableText.Insert(end++, "\n");
      }
    }
    else if (start == editableTextLength || editableTextLength == 0) {
      // Append
      EditableText.Append(text);
    }
    else if (end > editableTextLength) {
      // With "abc" and the cursor at 1, writing "XYZ" first pads to "abc " and then replaces to
      // give "aXYZ".
      EditableText.Append(string.Join(string.Empty, Enumerable.Repeat(' ', end - editableTextLength)));

      var beforeLineCount = LineCount;

      EditableText.Replace(start, end, text);

      var afterLineCount = LineCount;

      if (beforeLineCount > afterLineCount) {
        // Add removed newline char
        EditableText.Insert(end++, "\n");
      }
    }

    // Inserted and overwritten text always gets spans so it replaces the old coloring. Appended
    // text gets them only when the color differs from the default.
    if (customize || ForegroundColor != DefaultForegroundColor) {
      EditableText.SetSpan(new ForegroundColorSpan(ForegroundColor), start, end, SpanTypes.ExclusiveExclusive);
    }

    if (customize || BackgroundColor != DefaultBackgroundColor) {
      EditableText.SetSpan(new BackgroundColorSpan(BackgroundColor), start, end, SpanTypes.ExclusiveExclusive);
    }

    SetSelection(end);
  }

  /// <summary>
  /// A chain of posted delays of 30, 80, 30 and 30 ms. It focuses the view, forces the keyboard and
  /// then places the cursor at the read start twice, about 170 ms after the call.
  /// </summary>
  private void FocusAndShowKeyboard() {
    PostDelayed(() => {
      // Wait till write operations complete so the last pos is saved correctly
      try {
        Focus();
      }
      catch { }

      PostDelayed(() => {
        KeyboardUtils.ShowKeyboard(Context!, this, ShowFlags.Forced);

        PostDelayed(() => {
          SetSelection(ReadingStartIndex);

          PostDelayed(() => {
            SetSelection(ReadingStartIndex);
          }, 30);
        }, 30);
      }, 80);
    }, 30);
  }

  /// <summary>
  /// Blocks the calling thread until one key or character arrives and returns its code. Editability
  /// is switched in a posted action, so it takes effect asynchronously.
  /// </summary>
  public int ReadKey(bool intercept) {
    ProcessWriteQueue();

    MovementMethod = ScrollingMovementMethod.Instance;

    WasCtrlPressed = WasShiftPressed = WasAltPressed = false;

    ReadingStartIndex = CursorPosition;

    interceptKey = intercept;
    readLineMode = false;

    IsEditable = IsReading = true;

    FocusAndShowKeyboard();

    WaitForRead();

    return readResult;
  }

  /// <summary>
  /// Same sequence as ReadKey, except interceptKey keeps whatever value the previous read left.
  /// </summary>
  public int Read() {
    ProcessWriteQueue();

    MovementMethod = ScrollingMovementMethod.Instance;

    WasCtrlPressed = WasShiftPressed = WasAltPressed = false;

    ReadingStartIndex = CursorPosition;

    IsEditable = IsReading = true;

    readLineMode = false;

    FocusAndShowKeyboard();

    WaitForRead();

    return readResult;
  }

  /// <summary>
  /// Leaves MovementMethod unchanged. After the wait, the result is rebuilt from ReadingStartIndex
  /// to ReadingEndIndex with trailing newlines trimmed. Any exception yields an empty string.
  /// </summary>
  public string? ReadLine() {
    ProcessWriteQueue();

    WasCtrlPressed = WasShiftPressed = WasAltPressed = false;

    ReadingStartIndex = CursorPosition;

    IsEditable = IsReading = true;

    readLineMode = true;

    FocusAndShowKeyboard();

    WaitForRead();

    try {
      readLineResult = EditableText.SubSequence(ReadingStartIndex, ReadingEndIndex)?.TrimEnd('\n');
    }
    catch (System.Exception) {
      readLineResult = string.Empty;
    }

    return readLineResult;
  }

  /// <summary>
  /// Flushes pending writes first so they are not rendered after the clear.
  /// </summary>
  public void Clear() {
    ProcessWriteQueue();

    if (MainThread.IsMainThread) {
      ClearPrivate();
    }
    else {
      MainThread.InvokeOnMainThreadAsync(() => {
        ClearPrivate();
      }).Wait();
    }
  }

  /// <summary>
  /// Returns at once on the UI thread, because waiting there would block the thread that renders
  /// queued text. Otherwise it waits at most 3 s, then returns whether or not the flush finished.
  /// </summary>
  public void WaitForWrite() {
    if (MainThread.IsMainThread) {
      return;
    }

    mre.Wait(3000);
  }

  /// <summary>
  /// The wait has no timeout. Only a read handler or ClearPrivate releases it.
  /// </summary>
  private void WaitForRead() {
    try {
      try {
        ReadingStarted?.Invoke(this, EventArgs.Empty);
      }
      catch { }

      readingMre.Reset();
      readingMre.Wait();

      IsReading = IsEditable = false;

      KeyboardUtils.HideKeyboard(Context!, this);

      if (readLineMode) {
        // Places the cursor after the line and its newline: a read start of 10 and "abc" give 14.
        // An intercepted key leaves the cursor at the read start; any other key puts it one past.
        SetSelection(ReadingStartIndex + readLineResult!.Length + 1);
      }
      else {
        if (interceptKey) {
          SetSelection(ReadingStartIndex);
        }
        else {
          try {
            SetSelection(ReadingStartIndex + 1);
          }
          catch {
            SetSelection(ReadingStartIndex);
          }
        }
      }

      // Blocks the reader a further 200 ms before it returns.
      Task.Delay(200).Wait();
    }
    catch (System.Exception) {
      throw;
    }
  }

  /// <summary>
  /// Ends any read and empties the text and spans. It then wakes a thread blocked in WaitForRead
  /// and any WaitForWrite waiter, so neither stays blocked on a view that was cleared.
  /// </summary>
  private void ClearPrivate() {
    IsReading = IsEditable = false;

    writesSinceLastForcedWait = 0;

    lastSelectionStart = lastSelectionEnd = 0;

    EditableText.Clear();

    EditableText.ClearSpans();

    SetSelection(0);

    try {
      NotifyReadFinished();

      mre.Set();
    }
    catch { }
  }
}
