// Stand-in for the Java interop of Mono.Android (Java.Lang, Java.IO): objects with a handle that
// can be found again, and the Java exceptions the shell catches.
using System.Collections.Concurrent;
using Android.Runtime;

namespace Java.Lang
{
    /// <summary>A Java object: each gets a handle, and GetObject finds the live object behind one.</summary>
    public class Object : IDisposable
    {
        static long next;
        static readonly ConcurrentDictionary<IntPtr, WeakReference<Object>> Live = new();

        public Object()
        {
            Handle = new IntPtr(Interlocked.Increment(ref next));
            Live[Handle] = new WeakReference<Object>(this);
        }

        public IntPtr Handle { get; }

        public static T? GetObject<T>(IntPtr handle, JniHandleOwnership transfer) where T : class =>
            Live.TryGetValue(handle, out var found) && found.TryGetTarget(out var target) ? target as T : null;

        public void Dispose() => Live.TryRemove(Handle, out _);
    }

    public interface ICharSequence
    {
    }

    public class String(string value) : Object, ICharSequence
    {
        public override string ToString() => value;
    }

    public class Throwable(string? message = null) : Exception(message);

    public class SecurityException(string message) : Throwable(message);
}

namespace Java.IO
{
    public class File(string path) : Java.Lang.Object
    {
        public string AbsolutePath => Path.GetFullPath(path);
    }
}
