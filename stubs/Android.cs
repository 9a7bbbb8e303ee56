// Stand-in for the smaller parts of Mono.Android that the shell calls: runtime attributes, the log,
// bundles and messages, uris, the public folders, MediaStore, cursors, the media scanner, toasts,
// printing, permissions and the designer's resource base. What the system does is kept in Device.
using AndroidHost;

namespace Android.Runtime
{
    public enum JniHandleOwnership { DoNotTransfer }

    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Interface)]
    public sealed class RegisterAttribute(string name) : Attribute
    {
        public string Name => name;
        public bool DoNotGenerateAcw { get; set; }
    }

    [AttributeUsage(AttributeTargets.Parameter | AttributeTargets.ReturnValue)]
    public sealed class GeneratedEnumAttribute : Attribute;

    public class RaiseThrowableEventArgs(Exception exception) : EventArgs
    {
        public Exception Exception => exception;
    }

    public static class AndroidEnvironment
    {
        /// <summary>Raised for a failure no code caught, as the runtime does before the process dies.</summary>
        public static event EventHandler<RaiseThrowableEventArgs>? UnhandledExceptionRaiser;

        internal static void Raise(Exception error) => UnhandledExceptionRaiser?.Invoke(null, new RaiseThrowableEventArgs(error));
    }
}

namespace Android.Util
{
    public static class Log
    {
        /// <summary>Logcat: here the trace listeners.</summary>
        public static int Warn(string tag, string message)
        {
            System.Diagnostics.Trace.WriteLine($"W/{tag}: {message}");
            // Always 0 here, unlike Android's Log.w, which returns the number of bytes written.
            return 0;
        }
    }
}

namespace Android.OS
{
    public interface IParcelable
    {
    }

    public class Bundle : Java.Lang.Object;

    /// <summary>A message that hands its object to the target it was made for.</summary>
    public class Message(Java.Lang.Object? obj, Action<Message> target) : Java.Lang.Object
    {
        public Java.Lang.Object? Obj => obj;

        /// <summary>
        /// Calls the target at once on the caller's thread, unlike Android, where the message is
        /// queued on its handler's looper.
        /// </summary>
        public void SendToTarget() => target(this);
    }

    public static class Environment
    {
        public const string DirectoryDownloads = "Download";
        public const string DirectoryPictures = "Pictures";

        public static Java.IO.File? GetExternalStoragePublicDirectory(string type) => new(Path.Combine(Device.Root, type));
    }
}

namespace Android.Net
{
    /// <summary>An address, parsed with System.Uri where it is absolute.</summary>
    public class Uri : Java.Lang.Object, Android.OS.IParcelable
    {
        readonly string text;
        readonly System.Uri? parsed;

        Uri(string text)
        {
            this.text = text;
            System.Uri.TryCreate(text, UriKind.Absolute, out parsed);
        }

        public static Uri Parse(string text) => new(text);

        public string? Scheme => parsed?.Scheme;
        public string? Authority => parsed?.Authority;
        public string? LastPathSegment => parsed?.Segments.LastOrDefault()?.Trim('/') is { Length: > 0 } last ? System.Uri.UnescapeDataString(last) : null;

        public override string ToString() => text;
        public override bool Equals(object? other) => other is Uri uri && uri.text == text;
        public override int GetHashCode() => text.GetHashCode();
    }
}

namespace Android.Provider
{
    public static class OpenableColumns
    {
        public const string DisplayName = "_display_name";
        public const string Size = "_size";
    }

    public static class MediaStore
    {
        public const string ActionImageCapture = "android.media.action.IMAGE_CAPTURE";
        public const string ExtraOutput = "output";

        public static class Downloads
        {
            public static Android.Net.Uri? ExternalContentUri { get; } = Android.Net.Uri.Parse("content://media/external/downloads");
        }

        public static class Images
        {
            public static class Media
            {
                public static Android.Net.Uri? ExternalContentUri { get; } = Android.Net.Uri.Parse("content://media/external/images/media");
            }
        }
    }
}

namespace Android.Database
{
    public interface ICursor : IDisposable
    {
        bool MoveToFirst();
        int GetColumnIndex(string name);
        bool IsNull(int column);
        string? GetString(int column);
        long GetLong(int column);
    }

    /// <summary>One row of the columns asked for; a column the provider lacks is null.</summary>
    sealed class Row(string[] columns, object?[] values) : Java.Lang.Object, ICursor
    {
        public bool MoveToFirst() => true;
        public int GetColumnIndex(string name) => Array.IndexOf(columns, name);
        public bool IsNull(int column) => values[column] is null;
        public string? GetString(int column) => values[column]?.ToString();
        public long GetLong(int column) => Convert.ToInt64(values[column]);
    }
}

namespace Android.Media
{
    public static class MediaScannerConnection
    {
        /// <summary>
        /// Only records the paths and ignores the types and callback; Android scans each file and
        /// calls the callback when the scan completes, which never happens here.
        /// </summary>
        public static void ScanFile(Android.Content.Context context, string[] paths, string[]? mimeTypes, object? callback)
        {
            foreach (var path in paths)
            {
                Device.Scanned.Enqueue(path);
            }
        }
    }
}

namespace Android.Widget
{
    public enum ToastLength { Short, Long }

    public class Toast(string text) : Java.Lang.Object
    {
        /// <summary>
        /// The duration and context are ignored, and Show only records the text.
        /// </summary>
        public static Toast? MakeText(Android.Content.Context context, string? text, ToastLength duration) => new(text ?? string.Empty);

        public void Show() => Device.Toasts.Enqueue(text);
    }
}

namespace Android.Print
{
    public class PrintDocumentAdapter(string name) : Java.Lang.Object
    {
        public string Name => name;
    }

    public class PrintAttributes : Java.Lang.Object;

    public class PrintManager : Java.Lang.Object
    {
        /// <summary>Queues a print job under its name, as the print spooler shows it.</summary>
        public Java.Lang.Object? Print(string printJobName, PrintDocumentAdapter documentAdapter, PrintAttributes? attributes)
        {
            Device.PrintJobs.Enqueue(printJobName);
            // Null here; Android returns the PrintJob and drives the adapter's layout and write
            // callbacks, which this stub never calls.
            return null;
        }
    }
}

namespace Android
{
    public static class Manifest
    {
        public static class Permission
        {
            public const string Camera = "android.permission.CAMERA";
            public const string RecordAudio = "android.permission.RECORD_AUDIO";
            public const string PostNotifications = "android.permission.POST_NOTIFICATIONS";
            public const string WriteExternalStorage = "android.permission.WRITE_EXTERNAL_STORAGE";
        }
    }

    public static class Resource
    {
        public static class Drawable
        {
            public const int SymDefAppIcon = 0x01080093;
        }
    }
}

namespace _Microsoft.Android.Resource.Designer
{
    public class Resource;
}
