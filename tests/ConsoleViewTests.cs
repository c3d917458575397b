/*
 * Tests of ConsoleView on the stub device, driven from the test thread the way a running program
 * would drive it. The device is booted once, and every test then puts a new ConsoleView into the
 * shared ContainerFragment. Writes, reads and cursor changes are called directly from the test
 * thread. Key events and input connections are called on the main looper through OnMain. Typed
 * input goes through Phone.Take, which passes a line to the soft keyboard once the view has shown
 * it. Phone.Settle waits for the looper to go quiet, so the later text checks see the view's
 * finished state.
 */
using Android.Text.Style;
using Android.Util;
using Android.Views;
using Android.Views.InputMethods;
using CSharpShellCore.IDE.Views;
using CSharpShellMauiAppPlugin;
using Device;
using Microsoft.Maui.ApplicationModel;
using Xunit;
using Color = Android.Graphics.Color;

// The device's child processes load the machine; the keyboard's typing here waits for the app to settle, so run alone
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// C# Shell's console: a ConsoleView inside ContainerFragment on the device's looper, its public members called from
/// the test's thread as a program's are, the device's keyboard typing where a person would.
/// </summary>
public class ConsoleViewTests
{
    /// <summary>
    /// Boots the device once for the whole run. Every test shares the same application, activity
    /// and ContainerFragment.
    /// </summary>
    static readonly Lazy<bool> booted = new(() =>
    {
        Phone.Boot(AppContext.BaseDirectory, Directory.CreateTempSubdirectory("csharpshell-test").FullName);
        // Puts the fragment into the content frame, as TryRunMain does when there is a Main to
        // run, so that consoles have a place on screen.
        OnMain(() => MainActivity.Instance.SupportFragmentManager.BeginTransaction().Replace(Android.Resource.Id.Content, ContainerFragment.Instance).Commit());
        return true;
    });

    static T OnMain<T>(Func<T> func) => MainThread.InvokeOnMainThreadAsync(func).GetAwaiter().GetResult();

    static ConsoleView NewConsole()
    {
        _ = booted.Value;
        var view = OnMain(() => new ConsoleView(MainActivity.Instance));
        // Replaces the previous test's console in the shared fragment. Settle then lets the looper
        // finish attaching the view before any writes.
        OnMain(() => { ContainerFragment.Instance.SetContainerView(view); return true; });
        Phone.Settle();
        return view;
    }

    /// <summary>Starts a read on a thread of its own, as a program's, and waits until the view has settled into reading.</summary>
    static Task<T> StartReading<T>(ConsoleView view, Func<T> read)
    {
        var reading = Task.Run(read);
        // Polls IsReading for up to 10 seconds. The Settle that follows lets the view open the
        // keyboard (Host.Keyboard), so Take types instead of pressing a button.
        Assert.True(SpinWait.SpinUntil(() => view.IsReading, 10_000));
        Phone.Settle();
        return reading;
    }

    /// <summary>The device's keyboard types the line; the read's result.</summary>
    static T Type<T>(Task<T> reading, string line)
    {
        // Take returns false until something accepts the line. With the keyboard open, it types
        // the line followed by a newline.
        Assert.True(SpinWait.SpinUntil(() => Phone.Take(line), 10_000));
        Assert.True(reading.Wait(10_000));
        return reading.Result;
    }

    [Fact]
    public void OutputShowsWritesInOrderWithBackspacesColoursAndClear()
    {
        var view = NewConsole();
        view.Write("ab");
        view.WriteLine("c");
        view.QueueWrite("d");
        view.QueueWriteLine("e");
        Phone.Settle();
        view.Write("fg\bh");
        view.Write("\b");
        // Each backspace deletes the character before it. "fg\bh" leaves "fh", and the next "\b"
        // leaves "f".
        Assert.Equal("abc\nde\nf", view.Text);

        view.SetForegroundConsoleColor(ConsoleColor.Red);
        view.SetBackgroundConsoleColor(0, 0, 255);
        view.Write("R");
        // "abc\nde\nf" is 8 characters long, so the R occupies offsets 8 to 9, and the w written
        // after ResetColor occupies 9 to 10.
        Assert.Equal(Color.Red.ToArgb(), view.EditableText.GetSpans(8, 9).OfType<ForegroundColorSpan>().Single().ForegroundColor);
        Assert.Equal(Color.Blue.ToArgb(), view.EditableText.GetSpans(8, 9).OfType<BackgroundColorSpan>().Single().BackgroundColor);
        Assert.Equal((ConsoleColor.Red, ConsoleColor.Blue), (view.ForegroundColorAsConsoleColor(), view.BackgroundColorAsConsoleColor()));

        view.ResetColor();
        view.Write("w");
        Assert.Empty(view.EditableText.GetSpans(9, 10));
        Assert.Equal(ConsoleColor.White, view.ForegroundColorAsConsoleColor());

        view.Clear();
        Assert.Equal("", view.Text);
        view.QueueWrite("x");
        view.WaitForWrite();
        Assert.Equal("x", view.Text);
    }

    [Fact]
    public void InputReadsLinesCharsAndKeysAndKeepsThePrompt()
    {
        var view = NewConsole();
        view.Write("> ");
        var line = StartReading(view, view.ReadLine);
        OnMain(() => view.DispatchKeyEvent(new KeyEvent(KeyEventActions.Down, Keycode.Del)));
        OnMain(() => view.OnCreateInputConnection(new EditorInfo())!.DeleteSurroundingText(1, 0));
        // Neither the Del key nor DeleteSurroundingText removes the prompt, because the input
        // being read starts after "> ".
        Assert.Equal("> ", view.Text);
        Assert.Equal("hi", Type(line, "hi"));

        Assert.Equal('x', Type(StartReading(view, view.Read), "x"));
        Assert.Equal('k', Type(StartReading(view, () => view.ReadKey(false)), "k"));
        Assert.Equal('s', Type(StartReading(view, () => view.ReadKey(true)), "s"));
        Phone.Settle();
        // The ReadKey(true) call does not echo its key, so "s" is missing, while "x" and "k" do
        // appear.
        Assert.Equal("> hi\nxk", view.Text);

        var pressed = StartReading(view, () => view.ReadKey(true));
        OnMain(() => view.DispatchKeyEvent(new KeyEvent(0, 0, KeyEventActions.Down, Keycode.A, 0, MetaKeyStates.ShiftOn | MetaKeyStates.CtrlOn)));
        Assert.Equal('A', pressed.Result);
        Assert.Equal((true, true, false), (view.WasShiftPressed, view.WasCtrlPressed, view.WasAltPressed));

        Phone.Settle();
        OnMain(() => view.DispatchKeyEvent(new KeyEvent(KeyEventActions.Down, Keycode.A)));
        // With no read pending, a key press adds nothing to the text.
        Assert.Equal("> hi\nxk", view.Text);
    }

    [Fact]
    public void CursorAndWindowFollowTheTextAndTheViewsSize()
    {
        var view = NewConsole();
        view.Write("ab\ncd");
        Assert.Equal((1, 2), (view.CursorTop, view.CursorLeft));

        view.SetCursorPosition(3, 4);
        view.Write("X");
        // The view pads with empty lines and spaces, so X lands on row 3 at column 4.
        Assert.Equal("ab\ncd\n\n    X", view.Text);
        view.CursorLeft = 1;
        view.Write("Y");
        view.CursorTop = 0;
        view.Write("Z");
        // Y overwrites the space at column 1 of row 3. CursorTop = 0 keeps column 2, so Z is
        // written right after "ab".
        Assert.Equal("abZ\ncd\n\n Y  X", view.Text);
        view.SetCursorPosition(3, 3);
        view.Write("ab");
        // Writing overwrites rather than inserts: "ab" at column 3 replaces the space and the X.
        Assert.Equal("abZ\ncd\n\n Y ab", view.Text);

        Assert.Equal((102, 91), (view.WindowWidth, view.WindowHeight));
        view.SetWindowSize(40, 10);
        // 10 rows give a height of 140 pixels, which is 14 per row at the default text size.
        Assert.Equal((40, 140), (view.WindowWidth, view.Height));
        view.SetTextSize(ComplexUnitType.Sp, 20);
        // The width stays in pixels, so the larger text fits only 28 columns instead of 40.
        Assert.Equal((20f, 28), (view.TextSizeSp, view.WindowWidth));
    }

    [Fact]
    public void InsertionMenuShowsPasteAndCutOnlyWhileNotReading()
    {
        var view = NewConsole();
        bool[] PasteAndCut()
        {
            var menu = OnMain(() => view.StartActionMode(view.CustomInsertionActionModeCallback!))!.Menu;
            return [menu.FindItem(Android.Resource.Id.Paste)!.IsVisible, menu.FindItem(Android.Resource.Id.Cut)!.IsVisible];
        }

        Assert.Equal([true, true], PasteAndCut());
        var line = StartReading(view, view.ReadLine);
        // While a ReadLine is pending, the insertion menu hides both Paste and Cut.
        Assert.Equal([false, false], PasteAndCut());
        // The empty line ends the pending read, so no read is left waiting when the next test
        // starts.
        Assert.Equal("", Type(line, ""));
    }
}
