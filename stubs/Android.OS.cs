// Stand-in for Mono.Android's Android.OS and Android.Runtime: the main looper, handlers, the build version, and the device's state.
namespace Android.Runtime
{
    public enum JniHandleOwnership { DoNotTransfer = 0, TransferLocalRef = 1, TransferGlobalRef = 2 }

    public class RaiseThrowableEventArgs : EventArgs
    {
        public RaiseThrowableEventArgs(Exception exception) => Exception = exception;
        public Exception Exception { get; }
        public bool Handled { get; set; }
    }

    public static class AndroidEnvironment
    {
        public static event EventHandler<RaiseThrowableEventArgs>? UnhandledExceptionRaiser;

        internal static bool Raise(Exception exception)
        {
            var args = new RaiseThrowableEventArgs(exception);
            UnhandledExceptionRaiser?.Invoke(null, args);
            return args.Handled;
        }
    }

    /// <summary>What the device sets up and watches: its folders, SDK level, screen lines and soft keyboard.</summary>
    internal static class Host
    {
        internal static string AppDir = AppContext.BaseDirectory, ApkDir = AppDir, DataDir = Path.GetTempPath();
        internal static int Sdk = 34;
        internal static Action<string> Show = Console.WriteLine;
        internal static Android.Views.View? Keyboard;

        /// <summary>A file of the APK: what the export added (ApkDir), over the app's own build output (AppDir).</summary>
        internal static Stream Open(string path)
        {
            foreach (var dir in new[] { ApkDir, AppDir })
                if (File.Exists(Path.Combine(dir, path)))
                    return File.OpenRead(Path.Combine(dir, path));
            throw new Java.IO.FileNotFoundException(path);
        }
    }
}

namespace Android.OS
{
    public enum BuildVersionCodes { N = 24, NMr1 = 25, O = 26, Q = 29 }

    public static class Build
    {
        public static class VERSION
        {
            /// <summary>
            /// This is the level the device was booted with, 34 by default through Host.Sdk, rather
            /// than a real device's API level.
            /// </summary>
            public static BuildVersionCodes SdkInt => (BuildVersionCodes)Android.Runtime.Host.Sdk;
        }
    }

    public class Bundle : Java.Lang.Object { }

    public interface IBinder { }

    public sealed class Looper
    {
        readonly Thread thread;
        readonly List<(long due, Action action)> queue = new();
        bool running;

        Looper(Thread thread) => this.thread = thread;

        public static Looper MainLooper { get; private set; } = null!;

        internal static void PrepareMainLooper() => MainLooper = new Looper(Thread.CurrentThread);

        internal bool IsCurrentThread => Thread.CurrentThread == thread;

        /// <summary>No message is running, due or waiting.</summary>
        internal bool Idle { get { lock (queue) return !running && queue.Count == 0; } }

        internal void Post(Action action, long delayMillis = 0)
        {
            lock (queue)
            {
                var due = Environment.TickCount64 + delayMillis;
                var i = queue.FindLastIndex(m => m.due <= due) + 1;
                queue.Insert(i, (due, action));
                Monitor.Pulse(queue);
            }
        }

        /// <summary>Runs the messages on this thread for ever; an exception that no UnhandledExceptionRaiser handler handles stays unhandled.</summary>
        internal void Loop()
        {
            while (true)
            {
                Action action;
                lock (queue)
                {
                    running = false;
                    while (queue.Count == 0 || queue[0].due > Environment.TickCount64)
                        Monitor.Wait(queue, queue.Count == 0 ? Timeout.Infinite : (int)Math.Max(1, queue[0].due - Environment.TickCount64));
                    action = queue[0].action;
                    queue.RemoveAt(0);
                    running = true;
                }
                try
                {
                    action();
                }
                catch (Exception ex) when (Android.Runtime.AndroidEnvironment.Raise(ex))
                {
                }
            }
        }
    }

    public class Handler : Java.Lang.Object
    {
        readonly Looper looper;
        public Handler(Looper looper) => this.looper = looper;

        public bool Post(Action action)
        {
            looper.Post(action);
            // Always true here. Android returns false once the looper is quitting, and this stub's
            // looper never quits.
            return true;
        }
    }
}
