/*
 * Wraps the keyboard's input connection for a ConsoleView so that deletions cannot erase text
 * before ReadingStartIndex, where the current read began. Without a view, that limit is 0.
 */
using Android.Views.InputMethods;

namespace CSharpShellCore.IDE.Views;

public class ConsoleInputConnectionWrapper : InputConnectionWrapper
{
    private bool readFinished = false;
    private ConsoleView? consoleView;

    private int DontDeleteBeforeIndex => consoleView?.ReadingStartIndex ?? 0;

    public ConsoleInputConnectionWrapper(IInputConnection? target, bool mutable) : base(target, mutable) { }
    public ConsoleInputConnectionWrapper(IInputConnection? target, ConsoleView consoleView, bool mutable) : base(target, mutable) => this.consoleView = consoleView;
    protected ConsoleInputConnectionWrapper(nint javaReference, Android.Runtime.JniHandleOwnership transfer) : base(javaReference, transfer) { }

    public override bool DeleteSurroundingText(int beforeLength, int afterLength)
    {
        // Rejects deletes whose lengths differ by more than one, such as (5,0), while (1,0)
        // passes. Returning true reports the delete as handled while changing nothing.
        if (beforeLength - afterLength > 1 || afterLength - beforeLength > 1) return true; // Dont allow advanced deletion

        try
        {
            var selStart = GetExtractedText(new ExtractedTextRequest(), 0)?.SelectionStart;

            // A cursor at or before the read start swallows the delete. Errors while reading the
            // selection fall through to the normal delete.
            if (selStart <= DontDeleteBeforeIndex && selStart is not null) return true;
        }
        catch (Exception) { }

        return base.DeleteSurroundingText(beforeLength, afterLength);
    }
}
