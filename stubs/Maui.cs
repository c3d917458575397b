// Stand-in for .NET MAUI (the Android application and activity, Hosting, Controls, ApplicationModel, Storage) and
// CommunityToolkit.Maui.
using Android.OS;
using Android.Runtime;
using Microsoft.Maui.Hosting;

namespace Microsoft.Maui
{
    public interface IApplication { }

    public abstract class MauiApplication : Android.App.Application
    {
        protected MauiApplication(IntPtr handle, JniHandleOwnership ownership) : base(handle, ownership) => Current = this;

        public static MauiApplication Current { get; private set; } = null!;

        public IApplication? Application { get; private set; }

        protected abstract MauiApp CreateMauiApp();

        public override void OnCreate()
        {
            base.OnCreate();
            Application = CreateMauiApp().CreateApplication();
        }
    }

    /// <summary>Shows the Application's MainPage while its content holds no Android view (the device draws it).</summary>
    public class MauiAppCompatActivity : AndroidX.AppCompat.App.AppCompatActivity { }
}

namespace Microsoft.Maui.Hosting
{
    public interface IFontCollection
    {
        IFontCollection AddFont(string filename, string? alias = null);
    }

    public class MauiApp
    {
        readonly Func<Controls.Application> createApplication;

        internal MauiApp(Func<Controls.Application> createApplication) => this.createApplication = createApplication;

        public static MauiAppBuilder CreateBuilder() => new();

        internal Controls.Application CreateApplication() => createApplication();
    }

    public class MauiAppBuilder : IFontCollection
    {
        readonly List<(string, string?)> fonts = new();
        Func<Controls.Application>? createApplication;

        public MauiAppBuilder UseMauiApp<TApp>() where TApp : Controls.Application, new()
        {
            createApplication = () => new TApp();
            return this;
        }

        public MauiAppBuilder ConfigureFonts(Action<IFontCollection> configureDelegate)
        {
            configureDelegate(this);
            return this;
        }

        /// <summary>
        /// Fonts are only recorded in the list; none is loaded or registered.
        /// </summary>
        public IFontCollection AddFont(string filename, string? alias = null)
        {
            fonts.Add((filename, alias));
            return this;
        }

        public MauiApp Build() => new(createApplication ?? throw new InvalidOperationException("UseMauiApp<TApp>() was not called."));
    }
}

namespace CommunityToolkit.Maui
{
    public static class AppBuilderExtensions
    {
        /// <summary>
        /// Returns the builder unchanged; no toolkit services are added.
        /// </summary>
        public static MauiAppBuilder UseMauiCommunityToolkit(this MauiAppBuilder builder) => builder;
    }
}

namespace Microsoft.Maui.Controls
{
    public class VisualElement
    {
        public bool IsVisible { get; set; } = true;
    }

    public class View : VisualElement { }

    public class Page : VisualElement
    {
        public string? Title { get; set; }
    }

    public class ContentPage : Page
    {
        public View? Content { get; set; }
    }

    public class NavigationPage : Page
    {
        /// <summary>
        /// CurrentPage stays the root page; this stub has no navigation stack to push or pop.
        /// </summary>
        public NavigationPage(Page root) => CurrentPage = root;
        public Page CurrentPage { get; }
    }

    public class ScrollView : View
    {
        public View? Content { get; set; }
    }

    public class Layout : View
    {
        public IList<View> Children { get; } = new List<View>();
        public void Add(View child) => Children.Add(child);
    }

    public class VerticalStackLayout : Layout { }

    public class Label : View
    {
        public string? Text { get; set; }
    }

    public class Button : View
    {
        public string? Text { get; set; }
        public event EventHandler? Clicked;
        internal void SendClicked() => Clicked?.Invoke(this, EventArgs.Empty);
    }

    public class ResourceDictionary
    {
        public ICollection<ResourceDictionary> MergedDictionaries { get; } = new List<ResourceDictionary>();
        public Uri? Source { get; set; }
    }

    public class Application : IApplication
    {
        public Page? MainPage { get; set; }
        public ResourceDictionary Resources { get; set; } = new();
    }
}

namespace Microsoft.Maui.ApplicationModel
{
    public static class MainThread
    {
        public static bool IsMainThread => Looper.MainLooper.IsCurrentThread;

        public static void BeginInvokeOnMainThread(Action action)
        {
            if (IsMainThread)
                action();
            else
                Looper.MainLooper.Post(action);
        }

        public static Task InvokeOnMainThreadAsync(Action action) => InvokeOnMainThreadAsync(() =>
        {
            action();
            return true;
        });

        public static Task<T> InvokeOnMainThreadAsync<T>(Func<T> func)
        {
            var result = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
            BeginInvokeOnMainThread(() =>
            {
                try
                {
                    result.SetResult(func());
                }
                catch (Exception ex)
                {
                    result.SetException(ex);
                }
            });
            return result.Task;
        }
    }

    public static class Platform
    {
        /// <summary>
        /// Does nothing here, unlike MAUI, which sets up its platform state from the application.
        /// </summary>
        public static void Init(Android.App.Application application) { }

        public static Android.App.Activity? CurrentActivity => Android.App.Activity.Current;
    }
}

namespace Microsoft.Maui.Storage
{
    public static class FileSystem
    {
        public static string AppDataDirectory => Host.DataDir;
    }

    public class PickOptions
    {
        public string? PickerTitle { get; set; }
    }

    public class FileResult
    {
        public FileResult(string fullPath) => FullPath = fullPath;
        public string FullPath { get; }
        public Task<Stream> OpenReadAsync() => Task.FromResult<Stream>(File.OpenRead(FullPath));
    }

    /// <summary>The device answers an open pick with a path, or cancels it.</summary>
    public static class FilePicker
    {
        internal static (string? title, TaskCompletionSource<FileResult?> result)? Open;

        /// <summary>
        /// Only the picker title is taken from the options; the task stays pending until an answer
        /// arrives through Open.
        /// </summary>
        public static Task<FileResult?> PickAsync(PickOptions? options = null)
        {
            var result = new TaskCompletionSource<FileResult?>(TaskCreationOptions.RunContinuationsAsynchronously);
            Open = (options?.PickerTitle, result);
            return result.Task;
        }
    }
}
