/*
 * Runs the app end to end: Apk builds a folder shaped like an exported package, Run starts
 * Device.dll on it in a child dotnet process, writes the typed lines to its input and returns the
 * exit code, the whole output and the last screen. Each call to NewFolder gives a fresh temporary
 * folder, so runs share nothing unless a test passes the same data folder again, as the crash test
 * does to see a log left by an earlier run.
 */
using System.Diagnostics;
using Xunit;

/// <summary>The app's jobs as a person runs them: the device in a child process, its input written and its screen read.</summary>
public class DeviceTests
{
    static readonly string Samples = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../Samples/bin"));
    /// <summary>
    /// Run keeps only the text after the last ScreenMark as the current screen.
    /// </summary>
    const string ScreenMark = "== screen ==\n", MainPageInfo = "This application is a plugin to the C# Shell .NET IDE.";

    static string Sample(string name) => Path.Combine(Samples, name + ".dll");

    static string NewFolder() => Directory.CreateTempSubdirectory("csharpshell-test").FullName;

    /// <summary>What C# Shell's export adds: appassemblyname.txt (when given) and the assemblies.</summary>
    static string Apk(string? appAssemblyName, params string[] assemblies)
    {
        var apk = NewFolder();
        Directory.CreateDirectory(Path.Combine(apk, "assets"));
        Directory.CreateDirectory(Path.Combine(apk, "assemblies"));
        if (appAssemblyName != null)
            File.WriteAllText(Path.Combine(apk, "assets", "appassemblyname.txt"), appAssemblyName);
        foreach (var name in assemblies)
            File.Copy(Sample(name), Path.Combine(apk, "assemblies", name + ".dll"));
        return apk;
    }

    /// <summary>Runs the device to the end of its input: its exit code, and its last screen with the lines shown before it.</summary>
    static (int ExitCode, string Output, string Screen) Run(string apk, string data, string input = "", int sdk = 34)
    {
        var start = new ProcessStartInfo("dotnet", ["exec", Path.Combine(AppContext.BaseDirectory, "Device.dll"), "--apk", apk, "--data", data, "--sdk", sdk.ToString()])
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
        };
        using var device = Process.Start(start)!;
        // Output is read asynchronously before any input is written, so the child cannot block on
        // a full output pipe while the test is still writing.
        var output = device.StandardOutput.ReadToEndAsync();
        device.StandardInput.Write(input);
        // Closing input tells the child that no more lines will come.
        device.StandardInput.Close();
        // After 60 seconds the whole process tree is killed, which also ends the pending read.
        if (!device.WaitForExit(60_000))
            device.Kill(true);
        var text = output.Result;
        // With text "x== screen ==\nA", at is 1 and the screen starts at 1 + 13, giving "A"; with
        // no mark, at is -1 and the range starts at text.Length, giving an empty screen.
        return (device.ExitCode, text, text[(text.LastIndexOf(ScreenMark) is var at and >= 0 ? at + ScreenMark.Length : text.Length)..]);
    }

    [Fact]
    public void StartsWithNoProgramOnMainPage()
    {
        // No appassemblyname.txt and no assemblies, so nothing starts on its own.
        var (exitCode, _, screen) = Run(Apk(null), NewFolder());

        Assert.Equal(0, exitCode);
        Assert.Contains("C# Shell MAUI / App Plugin", screen);
        Assert.Contains(MainPageInfo, screen);
        Assert.Contains("[Load program]", screen);
    }

    [Fact]
    public void LoadProgramRunsThePickedDllInTheConsoleAndACancelledOrFailedPickLeavesThePage()
    {
        var apk = Apk(null, "Greeter");

        // The lines go to the button, then the file picker, then the program; the expected "Name?"
        // assumes the two backspaces erase ": ".
        var (_, output, screen) = Run(apk, NewFolder(), $"Load program\n{Sample("Hello")}\nBob\n");
        Assert.Contains("Pick your dll/exe", output);
        Assert.Contains("Name? Bob\nHello, Bob!", screen);

        (_, output, screen) = Run(apk, NewFolder(), "Load program\n\n");
        // An empty path stands for a cancelled pick.
        Assert.Contains("Pick your dll/exe", output);
        Assert.Contains("[Load program]", screen);

        (_, output, screen) = Run(apk, NewFolder(), $"Load program\n{Path.Combine(Samples, "../Hello/Program.cs")}\n");
        Assert.Contains("toast: Bad IL format.", output);
        Assert.Contains("[Load program]", screen);
    }

    [Fact]
    public void ExportedProgramRunsInTheConsoleAtStart()
    {
        var (_, _, screen) = Run(Apk("Hello", "Hello", "Greeter"), NewFolder(), "Ann\n");

        Assert.Contains("Name? Ann\nHello, Ann!", screen);
    }

    [Fact]
    public void ProgramGivenByUrisFindsItsDependencyByUriOrInAssemblies()
    {
        var uri = (string name) => new Uri(Sample(name)).AbsoluteUri;

        // appassemblyname.txt holds the name, then URIs separated by ';'; here Greeter comes only
        // by URI, and in the next run only from assemblies.
        var (_, _, screen) = Run(Apk($"Hello;{uri("Hello")};{uri("Greeter")}"), NewFolder(), "Cy\n");
        Assert.Contains("Name? Cy\nHello, Cy!", screen);

        (_, _, screen) = Run(Apk($"Hello;{uri("Hello")}", "Greeter"), NewFolder(), "Di\n");
        Assert.Contains("Name? Di\nHello, Di!", screen);
    }

    [Fact]
    public void ExportedMauiAppShowsItsOwnPage()
    {
        var (_, _, screen) = Run(Apk("MauiHello", "MauiHello"), NewFolder());

        Assert.Contains("Sample MAUI app\nHello from MAUI", screen);
        Assert.DoesNotContain("[Load program]", screen);
    }

    [Fact]
    public void ProgramWithoutTheSettingCrashesWithNoLogNorNotification()
    {
        var data = NewFolder();

        // Only Hello.dll is exported, without Greeter.dll, so the program fails at start.
        var (exitCode, output, _) = Run(Apk("Hello", "Hello"), data, "Eve\n");
        Assert.NotEqual(0, exitCode);
        Assert.DoesNotContain("notification:", output);
        Assert.False(File.Exists(Path.Combine(data, "crashlog.txt")));
    }

    [Theory]
    [InlineData("throw", "System.InvalidOperationException: Boom")]
    [InlineData("main", "System.InvalidOperationException: Boom on the main thread")]
    public void CrashIsLoggedAndNotifiedThenShownOnceAtTheNextStart(string command, string exception)
    {
        // The same data folder is used by all three runs.
        var (apk, data) = (Apk("Commands", "Commands"), NewFolder());

        // "throw" matches no case, so Main throws "Boom" itself.
        var (exitCode, output, _) = Run(apk, data, command + "\n");
        Assert.Equal(1, exitCode);
        Assert.Contains("notification: App crashed: Tap for stack trace.", output);
        Assert.StartsWith(exception, File.ReadAllText(Path.Combine(data, "crashlog.txt")));

        var (_, _, screen) = Run(apk, data);
        Assert.StartsWith("App crashed\n" + exception, screen);
        Assert.DoesNotContain("[Load program]", screen);
        // Showing the crash deletes the log, so the next start in this folder shows the main page
        // again.
        Assert.False(File.Exists(Path.Combine(data, "crashlog.txt")));

        (_, _, screen) = Run(Apk(null), data);
        Assert.Contains("[Load program]", screen);
    }

    [Theory]
    [InlineData(34, "toast: Hi there")]
    [InlineData(24, "snackbar: Hi there")]
    public void ProgramShowsAToastOrASnackbarOnAndroid7(int sdk, string shown)
    {
        // SDK 24 is Android 7.0.
        var (_, output, _) = Run(Apk("Commands", "Commands"), NewFolder(), "toast\n", sdk);

        Assert.Contains(shown, output);
    }
}
