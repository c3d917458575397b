// The device: a stand-in for an Android phone with the app's APK installed. It boots the app as Android does, shows its
// screen on standard output, and takes a person's input from standard input: file choices, typing, button taps.
using System.Reflection;
using System.Text;
using Android.App;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Views.InputMethods;
using Android.Widget;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Storage;
using Controls = Microsoft.Maui.Controls;

namespace Device;

public static class Phone
{
    const string AppAssembly = "CSharpShellMauiAppPlugin";
    static readonly TextWriter screen = Console.Out;
    static readonly TextReader input = Console.In;
    static string shown = "";

    /// <summary>dotnet run --project stubs/Device -- [--apk DIR] [--data DIR] [--sdk N]</summary>
    public static void Main(string[] args)
    {
        string Option(string name, string fallback) => Array.IndexOf(args, name) is var i and >= 0 && i + 1 < args.Length ? args[i + 1] : fallback;

        Boot(Option("--apk", AppContext.BaseDirectory), Option("--data", Path.Combine(Path.GetTempPath(), "csharpshell-device-data")), int.Parse(Option("--sdk", "34")));
        for (var line = input.ReadLine(); line != null; line = input.ReadLine())
            SpinWait.SpinUntil(() => Take(line));

        Settle(2000);
        ShowScreen(Render());
        Environment.Exit(0);
    }

    /// <summary>Starts the main looper, then constructs the [Application] class and starts the launcher activity on it.</summary>
    public static void Boot(string apkDir, string dataDir, int sdk = 34)
    {
        Directory.CreateDirectory(dataDir);
        (Host.ApkDir, Host.DataDir, Host.Sdk, Host.Show) = (apkDir, dataDir, sdk, Show);

        var ready = new ManualResetEventSlim();
        new Thread(() =>
        {
            Looper.PrepareMainLooper();
            ready.Set();
            Looper.MainLooper.Loop();
        }) { Name = "main", IsBackground = true }.Start();
        ready.Wait();

        var types = Assembly.Load(AppAssembly).GetTypes();
        Looper.MainLooper.Post(() =>
        {
            var application = (Application)Activator.CreateInstance(types.Single(t => t.IsDefined(typeof(ApplicationAttribute))), IntPtr.Zero, JniHandleOwnership.DoNotTransfer)!;
            application.OnCreate();
            var activity = (Activity)Activator.CreateInstance(types.Single(t => t.GetCustomAttribute<ActivityAttribute>()?.MainLauncher == true))!;
            activity.Create();
        });
    }

    /// <summary>Waits until the main looper has had nothing to do for quietMillis, then shows the screen if it changed.</summary>
    public static void Settle(int quietMillis = 200)
    {
        for (var quiet = 0; quiet < quietMillis; quiet = Looper.MainLooper.Idle ? quiet + 20 : 0)
            Thread.Sleep(20);

        var now = Render();
        if (now != shown)
            ShowScreen(now);
    }

    /// <summary>Gives a line of input to whatever asks first: an open file picker, the soft keyboard, a button with that text.</summary>
    public static bool Take(string line)
    {
        Settle();
        if (FilePicker.Open is { } picker)
        {
            FilePicker.Open = null;
            picker.result.SetResult(line == "" ? null : new FileResult(line));
            return true;
        }
        if (Host.Keyboard != null)
        {
            Type(line + "\n");
            return true;
        }
        var button = OnMain(() => Content()?.ChildCount > 0 ? null : Buttons(Page()).FirstOrDefault(b => b.IsVisible && b.Text == line));
        if (button != null)
            MainThread.InvokeOnMainThreadAsync(button.SendClicked).Wait();
        return button != null;
    }

    /// <summary>Types the text a char at a time through the InputConnection of the view that the keyboard is shown on, while it is.</summary>
    public static void Type(string text)
    {
        foreach (var c in text)
        {
            Settle();
            if (Host.Keyboard is not { } view)
                return;
            OnMain(() => view.OnCreateInputConnection(new EditorInfo())?.CommitText(c.ToString(), 1));
        }
    }

    /// <summary>An open picker's title; the Android views' text, or else the MAUI page: its title, labels and visible buttons.</summary>
    public static string Render() => OnMain(() =>
    {
        var lines = new StringBuilder();
        if (FilePicker.Open is { } picker)
            lines.AppendLine(picker.title);
        if (Content() is { ChildCount: > 0 } content)
            RenderView(content, lines);
        else if (Page() is { } page)
            RenderPage(page, lines);
        return lines.ToString();
    });

    static void RenderView(View view, StringBuilder lines)
    {
        if (view is TextView text)
            lines.AppendLine(text.Text);
        for (var i = 0; view is ViewGroup group && i < group.ChildCount; i++)
            RenderView(group.GetChildAt(i)!, lines);
    }

    static void RenderPage(object? element, StringBuilder lines)
    {
        switch (element)
        {
            case Controls.Page page:
                lines.AppendLine(page.Title);
                RenderPage((page as Controls.ContentPage)?.Content, lines);
                break;
            case Controls.ScrollView scroll:
                RenderPage(scroll.Content, lines);
                break;
            case Controls.Layout layout:
                foreach (var child in layout.Children)
                    RenderPage(child, lines);
                break;
            case Controls.Label label:
                lines.AppendLine(label.Text);
                break;
            case Controls.Button { IsVisible: true } button:
                lines.AppendLine($"[{button.Text}]");
                break;
        }
    }

    static ViewGroup? Content() => Activity.Current?.Window.DecorView.FindViewById<ViewGroup>(Android.Resource.Id.Content);

    /// <summary>The page on the screen while the activity's content holds no Android view.</summary>
    static Controls.Page? Page()
    {
        var page = (Microsoft.Maui.MauiApplication.Current?.Application as Controls.Application)?.MainPage;
        return page is Controls.NavigationPage navigation ? navigation.CurrentPage : page;
    }

    static IEnumerable<Controls.Button> Buttons(object? element) => element switch
    {
        Controls.Button button => [button],
        Controls.ContentPage page => Buttons(page.Content),
        Controls.ScrollView scroll => Buttons(scroll.Content),
        Controls.Layout layout => layout.Children.SelectMany(Buttons),
        _ => [],
    };

    static T OnMain<T>(Func<T> func) => MainThread.InvokeOnMainThreadAsync(func).GetAwaiter().GetResult();

    static void ShowScreen(string text)
    {
        shown = text;
        Show("== screen ==\n" + text.TrimEnd('\n'));
    }

    /// <summary>A line on the screen output: a screen, or a toast, snackbar or notification as it is shown.</summary>
    static void Show(string line)
    {
        lock (screen)
            screen.WriteLine(line);
    }
}
