// Stand-in for the Java bindings (Java.Lang, Java.Lang.Reflect, Java.IO) of Mono.Android that the app calls.
namespace Java.Lang
{
    public class Object
    {
        public Object() { }
        /// <summary>
        /// The handle and ownership are ignored; no Java object stands behind this instance.
        /// </summary>
        public Object(IntPtr handle, Android.Runtime.JniHandleOwnership transfer) { }
    }

    public interface ICharSequence
    {
        int Length();
        string SubSequence(int start, int end);
    }

    public class String : Object, ICharSequence
    {
        readonly string value;
        public String() : this("") { }
        public String(string value) => this.value = value;
        public int Length() => value.Length;
        public string SubSequence(int start, int end) => value[start..end];
        public override string ToString() => value;
    }

    public class Integer : Object
    {
        internal readonly int Value;
        public Integer(int value) => Value = value;
    }

    public class IndexOutOfBoundsException : System.Exception
    {
        public IndexOutOfBoundsException(string message) : base(message) { }
    }

    public class NoSuchFieldException : System.Exception
    {
        public NoSuchFieldException(string message) : base(message) { }
    }

    public class Class : Object
    {
        readonly Type type;
        Class(Type type) => this.type = type;
        public static Class FromType(Type type) => new(type);

        public Reflect.Field GetDeclaredField(string name) =>
            new(type.GetField(name, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.DeclaredOnly)
                ?? throw new NoSuchFieldException(name));
    }

    public static class JavaSystem
    {
        static bool exiting;

        // Registered by the Application before the app's own handlers: a shutdown that is already running is not started again.
        internal static void WatchShutdown() => AppDomain.CurrentDomain.ProcessExit += (s, e) => exiting = true;

        /// <summary>
        /// Unlike Java's System.exit, a call made while the process is already exiting returns
        /// without doing anything.
        /// </summary>
        public static void Exit(int status)
        {
            if (!exiting)
                Environment.Exit(status);
        }
    }
}

namespace Java.Lang.Reflect
{
    public class Field : Java.Lang.Object
    {
        readonly System.Reflection.FieldInfo field;
        internal Field(System.Reflection.FieldInfo field) => this.field = field;
        public bool Accessible { get; set; }

        public void Set(object target, Java.Lang.Object value)
        {
            if (!Accessible && !field.IsPublic)
                throw new FieldAccessException(field.Name);
            field.SetValue(target, value is Integer i ? i.Value : value);
        }
    }
}

namespace Java.IO
{
    public class File : Java.Lang.Object
    {
        /// <summary>
        /// Path.GetFullPath also resolves "." and "..", which Java's getAbsolutePath leaves in
        /// place.
        /// </summary>
        public File(string path) => AbsolutePath = Path.GetFullPath(path);
        public string AbsolutePath { get; }
    }

    public class IOException : System.IO.IOException
    {
        public IOException(string message) : base(message) { }
    }

    public class FileNotFoundException : IOException
    {
        public FileNotFoundException(string message) : base(message) { }
    }
}
