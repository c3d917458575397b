namespace CSharpShellCore;

public static class Toast
{
    /// <summary>Shows a toast: (message, length), length as Android.Widget.ToastLength. Set by the app at start.</summary>
    public static Action<string, int>? showToast;
}
