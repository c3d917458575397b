/*
 * Starts an Android MAUI host that tries to load a user app assembly described by the
 * "appassemblyname.txt" asset, then decides whether to run that assembly's own MauiApp or the
 * built-in MauiProgram. The constructor reads the asset, takes read permission on the listed
 * content URIs, and loads the main assembly from the first URI or else from the packaged
 * "assemblies/" folder. The same URI list and asset folder back the AssemblyResolve hook, so the
 * user assembly's dependencies load the same way. The constructor sets fallbackToBuiltInApp, and
 * CreateMauiApp later reads it. Crash handlers write crashlog.txt, post a notification and exit,
 * and a crash log that is present on a later start makes the host use the built-in app.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Web;
using ApkTemplate;
using MauiLib;
using Microsoft.Maui;
using Microsoft.Maui.Hosting;
using AndroidX.Core.App;
using AndroidX.DocumentFile.Provider;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;

namespace CSharpShellMauiAppPlugin;


[Application]
public class MainApplication : MauiApplication
{
    /// <summary>
    /// Used both as the PendingIntent request code and as the Notify id, so a later crash replaces
    /// the earlier notification.
    /// </summary>
    private const int CrashNotificationId = 2463;
    /// <summary>
    /// Drawable resource id passed to SetSmallIcon.
    /// </summary>
    private const int CrashNotificationIcon = 2131165346;

    /// <summary>
    /// Stays true unless a MauiApp was produced from the loaded assembly.
    /// </summary>
    private bool fallbackToBuiltInApp;
    /// <summary>
    /// Set only when the assembly has no MauiApp factory; it is not invoked in this class.
    /// </summary>
    internal MethodInfo MainMethod;

    /// <summary>
    /// Assigned once in the constructor.
    /// </summary>
    public static MainApplication Instance { get; private set; }

    public MainApplication(IntPtr handle, JniHandleOwnership ownership) : base(handle, ownership)
    {
        // Starting at true means every early return or swallowed failure below leaves the built-in
        // app selected.
        fallbackToBuiltInApp = true;

        Instance = this;

        Microsoft.Maui.ApplicationModel.Platform.Init(this);
        _ = Microsoft.Maui.ApplicationModel.Platform.CurrentActivity;

        // When the managed process exits, the Java VM is also ended with code 0.
        AppDomain.CurrentDomain.ProcessExit += (s, e) => Java.Lang.JavaSystem.Exit(0);
        // Registered before any user assembly is loaded, so that its references go through
        // CurrentDomain_AssemblyResolve.
        AppDomain.CurrentDomain.AssemblyResolve += CurrentDomain_AssemblyResolve;

        // The core layer passes the length as a number, and it is cast directly to ToastLength.
        CSharpShellCore.Toast.showToast = (msg, len) => Toaster.Show(msg, (Android.Widget.ToastLength)len);

        try
        {
            Directory.SetCurrentDirectory(FilesDir.AbsolutePath);
        }
        catch
        {
        }

        Assembly appAssembly = default;


        try
        {
            using (var s = Assets.Open("appassemblyname.txt"))
            using (var sr = new StreamReader(s))
            {
                var paths = sr.ReadToEnd().Split(";");

                try
                {

                    DocumentFile documentFile = null;
                    try
                    {
                        // If any grant throws, documentFile stays null and loading falls back to
                        // the asset name.
                        var urisInChoosen = paths.Skip(1);
                        foreach (var item in urisInChoosen)
                            ContentResolver.TakePersistableUriPermission(Android.Net.Uri.Parse(item.Trim()), Android.Content.ActivityFlags.GrantReadUriPermission);

                        // Only the first URI is used for the main assembly. First() throws when
                        // there are no URIs, which is caught and leads to the asset fallback.
                        var treeOrFolderUri = Android.Net.Uri.Parse(urisInChoosen.First());

                        try
                        {
                            documentFile = DocumentFile.FromTreeUri(Android.App.Application.Context, treeOrFolderUri);
                        }
                        catch
                        {
                        }
                        // A URI that is not a tree URI is treated as a single document.
                        if (documentFile == null)
                            documentFile = DocumentFile.FromSingleUri(Android.App.Application.Context, treeOrFolderUri);
                    }
                    catch (System.Exception)
                    {
                    }



                    if (documentFile == null)
                        appAssembly = TryLoadAssemblyFromAssets(paths.First());
                    else
                        using (var fs = ContentResolver.OpenInputStream(documentFile.Uri))
                            appAssembly = TryLoadAssemblyFromStream(fs);


                }
                catch (System.Exception)
                {
                    // A failure while opening or reading the URI stream also falls back to the
                    // asset copy.
                    appAssembly = TryLoadAssemblyFromAssets(paths.First());
                }
            }
        }
        catch
        {
        }

        var crashlogpath = Path.Combine(Microsoft.Maui.Storage.FileSystem.AppDataDirectory, "crashlog.txt");


        // A null assembly means no user app, so the built-in app runs.
        if (appAssembly != default)
        {
            try
            {

                // Both shared references point at the user assembly before its settings are read.
                Ui.CallingAssembly = appAssembly;
                AppSettings.appAssembly = appAssembly;
                if (AppSettings.GetValue<bool>("ShowAppUnhandledExceptions"))
                {
                    // Three separate handlers cover managed thread exceptions, unobserved task
                    // exceptions and exceptions raised through the Android environment.
                    AppDomain.CurrentDomain.UnhandledException += (s, e) => ShowCrashNotification(e.ExceptionObject as Exception, crashlogpath);

                    System.Threading.Tasks.TaskScheduler.UnobservedTaskException += (s, e) => ShowCrashNotification(e.Exception, crashlogpath);

                    AndroidEnvironment.UnhandledExceptionRaiser += (s, e) => ShowCrashNotification(e.Exception, crashlogpath);
                }

            }
            catch
            {
            }

            // A crash log left by an earlier run makes the host skip the user app. The file is not
            // deleted here.
            if (File.Exists(crashlogpath))
            {
                fallbackToBuiltInApp = true;
                return;
            }
            // Calling this invokes the user factory. A null result means no usable factory, so the
            // host looks for a Main method instead.
            if (CreateMauiAppFromAssembly(appAssembly) == null)
            {
                fallbackToBuiltInApp = true;
                MainMethod = CreateProgramMainFromAssembly(appAssembly);
            }
            else
            {
                fallbackToBuiltInApp = false;
            }
        }
    }

    /// <summary>
    /// Saves the exception text to the crash log first, so the next start falls back even if
    /// posting the notification fails. It then posts a one-shot notification that relaunches the
    /// app and ends the process with code 1.
    /// </summary>
    private void ShowCrashNotification(Exception ex, string crashlogpath)
    {
        var context = ApplicationContext;
        var packageName = context.PackageName;
        var intent = context.PackageManager.GetLaunchIntentForPackage(packageName);
        intent.AddFlags(ActivityFlags.NewTask);
        File.WriteAllText(crashlogpath, ex.ToString());

        var pendingIntent = PendingIntent.GetActivity(context, CrashNotificationId, intent, PendingIntentFlags.OneShot | PendingIntentFlags.UpdateCurrent | PendingIntentFlags.Immutable);
        Android.App.Notification notification;
        if (Build.VERSION.SdkInt >= BuildVersionCodes.O)
        {
            try
            {
                // The channel id is the package name, the same id that is passed to the builder
                // below. The channel is labelled with the user assembly's name.
                var channel = new Android.App.NotificationChannel(PackageName, AppSettings.appAssembly.GetName().Name, Android.App.NotificationImportance.High);

                var systemNotificationManager = Android.App.NotificationManager.FromContext(this);

                systemNotificationManager.CreateNotificationChannel(channel);
            }
            catch
            {
            }
        }

        notification = new NotificationCompat.Builder(this, PackageName).SetSmallIcon(CrashNotificationIcon).SetTicker("App crashed").SetContentText("Tap for stack trace. Can be disabled in APK project settings.").SetPriority((int)Android.App.NotificationImportance.High).SetOngoing(false).SetAutoCancel(true).SetCategory(Notification.CategoryService).SetContentIntent(pendingIntent).Build();

        var notificationManager = Android.App.NotificationManager.FromContext(this);
        notificationManager.Notify(CrashNotificationId, notification);
        System.Environment.Exit(1);
    }

    /// <summary>
    /// Scans types in GetTypes order and returns the first method named Main of any visibility,
    /// whether static or instance, with any signature. It returns null when no type has one.
    /// </summary>
    public MethodInfo CreateProgramMainFromAssembly(Assembly appAssembly)
    {
        var flags = BindingFlags.Instance |
            BindingFlags.Static |
            BindingFlags.Public |
            BindingFlags.NonPublic;

        var types = appAssembly.GetTypes();
        foreach (var type in types)
        {
            var methods = type.GetMethods(flags);
            foreach (var method in methods)
            {
                if (method.Name == "Main")
                {
                    return method;
                }
            }
        }
        return null; //Not found
    }

    Assembly CurrentDomain_AssemblyResolve(object sender, ResolveEventArgs args)
    {
        string assemblyName = args.Name;
        try
        {
            var name = new System.Reflection.AssemblyName(args.Name);
            assemblyName = name.Name;
        }
        catch
        {
        }



        var assemblyLoaded = TryLoadAssemblyFromUris(assemblyName);
        if (assemblyLoaded != default)
            return assemblyLoaded;

        return TryLoadAssemblyFromAssets(assemblyName);
    }

    /// <summary>
    /// Looks only at static classes (abstract and sealed) for a static method with no parameters
    /// that returns MauiApp. The first one that returns a non-null app wins, and any exception
    /// yields null.
    /// </summary>
    MauiApp CreateMauiAppFromAssembly(Assembly assembly)
    {
        try
        {
            var types = assembly.GetTypes()?.Where(x => x.IsAbstract && x.IsSealed) ?? Enumerable.Empty<Type>();
            var flags = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

            foreach (var type in types)
            {
                foreach (var method in type.GetMethods(flags))
                {
                    if (method.ReturnType != null && method.ReturnType == typeof(MauiApp) && !method.GetParameters().Any())
                    {
                        Ui.CallingAssembly = method.DeclaringType.Assembly;
                        Ui.MauiApplication = method.Invoke(null, new object[0]) as MauiApp;
                        if (Ui.MauiApplication != null)
                        {
                            // CurrentApplication is only set when the running application is a
                            // Controls Application.
                            if (MauiApplication.Current.Application is Microsoft.Maui.Controls.Application app)
                                Ui.CurrentApplication = app;
                            return Ui.MauiApplication;
                        }
                    }
                }
            }

        }
        catch (System.Exception)
        {
        }
        return null;
    }

    /// <summary>
    /// Copies the source into memory and rewinds it before loading. It returns null for a null
    /// stream or for any failure.
    /// </summary>
    public Assembly TryLoadAssemblyFromStream(Stream stream)
    {
        try
        {
            if (stream == null)
                return null;
            using (var memoryStream = new MemoryStream())
            {
                stream.CopyTo(memoryStream);
                memoryStream.Position = 0;
                return System.Runtime.Loader.AssemblyLoadContext.Default.LoadFromStream(memoryStream);
            }
        }
        catch (System.Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// The name is normalised to a .dll file name, e.g. "MyApp" becomes "assemblies/MyApp.dll". On
    /// a Java IOException it retries once with the lowercased name, "assemblies/myapp.dll".
    /// </summary>
    public Assembly TryLoadAssemblyFromAssets(string assemblyName)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(assemblyName))
                return null;
            if (!assemblyName.EndsWith(".dll"))
                assemblyName += ".dll";

            try
            {
                using (var stream = Assets.OpenNonAssetFd("assemblies/" + assemblyName).CreateInputStream())
                using (var memoryStream = new MemoryStream())
                {
                    stream.CopyTo(memoryStream);
                    memoryStream.Position = 0;
                    return System.Runtime.Loader.AssemblyLoadContext.Default.LoadFromStream(memoryStream);
                }

            }
            catch (Java.IO.IOException)
            {
                using (var stream = Assets.OpenNonAssetFd("assemblies/" + assemblyName.ToLower()).CreateInputStream())
                using (var memoryStream = new MemoryStream())
                {
                    stream.CopyTo(memoryStream);
                    memoryStream.Position = 0;
                    return System.Runtime.Loader.AssemblyLoadContext.Default.LoadFromStream(memoryStream);
                }
            }

        }
        catch (System.Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Matches URI entries by suffix, on either the raw text or its URL-decoded form; e.g. a
    /// "%2FLib.dll" ending decodes to "/Lib.dll" and matches "Lib.dll".
    /// </summary>
    Assembly TryLoadAssemblyFromUris(string assemblyName)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(assemblyName))
                return null;
            if (!assemblyName.EndsWith(".dll"))
                assemblyName += ".dll";

            using (var stream = Assets.Open("appassemblyname.txt"))
            using (var sr = new StreamReader(stream))
            {
                // The first entry is skipped because it names the asset, not a URI.
                var paths = sr.ReadToEnd().Split(";").Skip(1);
                foreach (var item in paths)
                {
                    var itemdecoded = HttpUtility.UrlDecode(item.Trim());
                    if (item.EndsWith(assemblyName) || itemdecoded.EndsWith(assemblyName))
                    {
                        var uriDllOrProject = Android.Net.Uri.Parse(item.Trim());
                        DocumentFile documentFile = null;

                        try
                        {
                            documentFile = DocumentFile.FromTreeUri(Android.App.Application.Context, uriDllOrProject);
                        }
                        catch
                        {
                        }

                        if (documentFile == null)
                            documentFile = DocumentFile.FromSingleUri(Android.App.Application.Context, uriDllOrProject);


                        // The first matching entry decides the result. If its load fails, null is
                        // returned without trying later entries, and the resolver then tries the
                        // assets.
                        using (var fs = ContentResolver.OpenInputStream(documentFile.Uri))
                            return TryLoadAssemblyFromStream(fs);
                    }
                }
            }
        }
        catch (System.Exception)
        {
        }
        return null;
    }

    /// <summary>
    /// Returns the user app built in the constructor, or the built-in app if no user app was built.
    /// </summary>
    protected override MauiApp CreateMauiApp()
    {
        if (!fallbackToBuiltInApp)
            return Ui.MauiApplication;
        return MauiProgram.CreateMauiApp();
    }
}

/// <summary>
/// Shows short messages from any thread, with every failure silently ignored.
/// </summary>
internal static class Toaster
{
    internal static void Show(string text, Android.Widget.ToastLength length = Android.Widget.ToastLength.Short)
    {
        try
        {
            // Posting to the main looper lets callers on other threads show UI.
            new Android.OS.Handler(Android.OS.Looper.MainLooper).Post(() =>
            {
                try
                {
                    // On API levels N and N_MR1 a Snackbar at the top of the activity's root view
                    // is used instead of a Toast.
                    if (Build.VERSION.SdkInt == BuildVersionCodes.N || Build.VERSION.SdkInt == BuildVersionCodes.NMr1) //Android 7.0/7.1
                    {
                        // Short maps to Snackbar.LengthShort, and every other value maps to
                        // Snackbar.LengthLong.
                        int toastLengthExtended = length == Android.Widget.ToastLength.Short ? Google.Android.Material.Snackbar.Snackbar.LengthShort : Google.Android.Material.Snackbar.Snackbar.LengthLong;

                        Google.Android.Material.Snackbar.Snackbar snackbar = Google.Android.Material.Snackbar.Snackbar.Make(MainActivity.Instance.Window.DecorView.RootView, text, toastLengthExtended);
                        ((Android.Widget.FrameLayout.LayoutParams)snackbar.View.LayoutParameters).Gravity = Android.Views.GravityFlags.Top;
                        snackbar.Show();
                    }
                    else
                    {
                        Android.Widget.Toast.MakeText(MainActivity.Instance, text, length).Show();
                    }
                }
                catch
                {
                }
            });
        }
        catch
        {
        }
    }
}
