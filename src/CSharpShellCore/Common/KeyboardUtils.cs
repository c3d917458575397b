/*
 * Gets the input method service from the given context and asks it to show the soft keyboard for a
 * view, or hide it by the view's window token; without that service both calls do nothing.
 */
using Android.Content;
using View = Android.Views.View;
using Android.Views.InputMethods;

namespace CSharpShellCore.Common;

public static class KeyboardUtils
{
    public static void ShowKeyboard(Context context, View view, ShowFlags flags)
    {
        var inputMethodManager = (InputMethodManager?)context.GetSystemService(Context.InputMethodService);
        inputMethodManager?.ShowSoftInput(view, flags);
    }

    public static void HideKeyboard(Context context, View view)
    {
        var inputMethodManager = (InputMethodManager?)context.GetSystemService(Context.InputMethodService);
        inputMethodManager?.HideSoftInputFromWindow(view.WindowToken, HideSoftInputFlags.None);
    }
}
