/*
 * Startup page. On construction it shows any crash log left in app data and hides the run button.
 * Otherwise the user picks a dll or exe, which is loaded into the default AssemblyLoadContext,
 * turned into MainApplication's MainMethod, and started through MainActivity on the main thread.
 */
namespace CSharpShellMauiAppPlugin;

public partial class MainPage
{
    public MainPage()
    {
        InitializeComponent();

        Title = "C# Shell MAUI / App Plugin";

        CheckForRecentCrash();
    }

    private void CheckForRecentCrash()
    {
        var logPath = Path.Combine(FileSystem.AppDataDirectory, "crashlog.txt");

        if (File.Exists(logPath))
        {
            InfoLabel.Text = File.ReadAllText(logPath);
            RunProgramBtn.IsVisible = false;

            Title = "App crashed";

            // Deleting the log means each crash is shown only once.
            File.Delete(logPath);
        }
    }

    private void OnRunProgramClicked(object sender, EventArgs e)
    {
        var pick = FilePicker.PickAsync(new PickOptions { PickerTitle = "Pick your dll/exe" });

        pick.ContinueWith(t =>
        {
            // A cancelled pick yields a null result and does nothing.
            if (t is null || t.Result is null) return;

            // The continuation runs on a pool thread, so blocking on .Result does not block the
            // UI.
            using var s = t.Result.OpenReadAsync().Result;
            var reference = System.Runtime.Loader.AssemblyLoadContext.Default.LoadFromStream(s);
            MainApplication.Instance.MainMethod = MainApplication.Instance.CreateProgramMainFromAssembly(reference);

            // Starting the program touches the activity, so it is posted to the main thread.
            MainThread.BeginInvokeOnMainThread(() => ((MainActivity)Platform.CurrentActivity!).TryRunMain());
        }).ContinueWith(t => Toaster.Show(t.Exception!.GetBaseException().Message, Android.Widget.ToastLength.Long), TaskContinuationOptions.OnlyOnFaulted);
    }
}
