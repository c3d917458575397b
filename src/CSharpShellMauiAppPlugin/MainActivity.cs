using System.Reflection;
using System.Text;
using Android.App;
using Android.Content.PM;
using Android.OS;
using CSharpShellCore.IDE.Views;
using Microsoft.Maui;

namespace CSharpShellMauiAppPlugin;

// The configuration changes that MAUI handles itself: a rotation doesn't recreate the activity and start Main again
[Activity(MainLauncher = true, ConfigurationChanges = ConfigChanges.ScreenSize | ConfigChanges.Orientation | ConfigChanges.UiMode | ConfigChanges.ScreenLayout | ConfigChanges.SmallestScreenSize | ConfigChanges.Density)]
public class MainActivity : MauiAppCompatActivity
{
    public static MainActivity Instance { get; private set; }

    protected override void OnCreate(Bundle? savedInstanceState)
    {
        base.OnCreate(savedInstanceState);

        // Set before the program's Main starts, so code that Main runs can reach the activity
        // through Instance.
        Instance = this;

        TryRunMain();
    }

    /// <summary>
    /// Runs the program's Main on a thread of its own, with the console view as its Console. Returns whether there was one to run.
    /// </summary>
    public bool TryRunMain()
    {
        // No Main to run leaves the activity's content as it is and returns false.
        var mainMethod = MainApplication.Instance.MainMethod;
        if (mainMethod == null)
            return false;

        var consoleView = new ConsoleView(this);
        ContainerFragment.Instance.SetContainerView(consoleView);
        SupportFragmentManager.BeginTransaction().Replace(Android.Resource.Id.Content, ContainerFragment.Instance).Commit();

        // Console is redirected before the thread starts, so Main's first write or read already
        // goes to the view.
        Console.SetOut(new ConsoleViewWriter(consoleView));
        Console.SetIn(new ConsoleViewReader(consoleView));

        new Thread(() =>
        {
            // Invoke needs one argument per parameter: a Main(string[]) gets an empty array, and a
            // parameterless Main gets null.
            var args = mainMethod.GetParameters().Length == 0 ? null : new object[] { new string[0] };

            // An exception that escapes Main stays unhandled: the crash reporting handles it
            if (mainMethod.Invoke(null, BindingFlags.DoNotWrapExceptions, null, args, null) is Task task)
                task.GetAwaiter().GetResult();
        }).Start();

        return true;
    }

    class ConsoleViewWriter(ConsoleView consoleView) : TextWriter
    {
        public override Encoding Encoding => Encoding.UTF8;

        public override void Write(char value) => consoleView.QueueWrite(value.ToString());

        public override void Write(string? value) => consoleView.QueueWrite(value);

        public override void WriteLine(string? value) => consoleView.QueueWriteLine(value);
    }

    class ConsoleViewReader(ConsoleView consoleView) : TextReader
    {
        public override string? ReadLine() => consoleView.ReadLine();

        public override int Read() => consoleView.Read();
    }
}
