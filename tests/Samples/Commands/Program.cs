// A program with crash reporting on: it shows a toast, or throws from Main or on the main thread.
namespace ApkTemplate
{
    static class SettingsGenerated
    {
        /// <summary>
        /// This setting turns on the crash log and the notification.
        /// </summary>
        static bool ShowAppUnhandledExceptions = true;
    }
}

public static class Program
{
    public static void Main()
    {
        Console.Write("Command? ");
        switch (Console.ReadLine())
        {
            case "toast":
                CSharpShellCore.Toast.showToast!("Hi there", 0);
                break;
            case "main":
                // This throws on the main thread after Main has returned, which is a second crash
                // path.
                Microsoft.Maui.ApplicationModel.MainThread.BeginInvokeOnMainThread(() => throw new InvalidOperationException("Boom on the main thread"));
                break;
            default:
                throw new InvalidOperationException("Boom");
        }
    }
}
