// Stand-in for Mono.Android's Android.Content and Android.Content.PM: contexts, intents, clip data,
// the content resolver over Device's folder and providers, and the package manager of the app that
// the launcher installed.
using AndroidHost;
using Android.Content.PM;
using Android.Database;
using Android.OS;

namespace Android.Content
{
    /// <summary>What every context of the app can reach: its package, folders and the system's services.</summary>
    public abstract class Context : Java.Lang.Object
    {
        static readonly Java.Lang.Object Notifications = new Android.App.NotificationManager();
        static readonly Java.Lang.Object Printer = new Android.Print.PrintManager();

        public string? PackageName => Device.Package;
        public PackageManager? PackageManager { get; } = new();
        public ApplicationInfo? ApplicationInfo => Device.Info;
        public ContentResolver? ContentResolver { get; } = new();
        public Res.Resources? Resources { get; } = new();
        public Context? ApplicationContext => Android.App.Application.Context;

        public Java.IO.File? FilesDir => new(Directory.CreateDirectory(Path.Combine(Device.Root, "files")).FullName);

        public Java.Lang.Object? GetSystemService(string name) => name switch
        {
            "notification" => Notifications,
            "print" => Printer,
            _ => null
        };

        public void StartActivity(Intent? intent) => Device.Start(intent);

        public Permission CheckSelfPermission(string permission) =>
            Device.Granted.ContainsKey(permission) ? Permission.Granted : Permission.Denied;
    }

    [Flags]
    public enum ActivityFlags
    {
        GrantReadUriPermission = 0x1,
        GrantWriteUriPermission = 0x2,
        LaunchedFromHistory = 0x100000,
        ClearTop = 0x4000000,
        NewTask = 0x10000000,
        SingleTop = 0x20000000
    }

    /// <summary>An intent keeps what it is given: action, data, type, package, flags, clip data and extras.</summary>
    public class Intent : Java.Lang.Object, IParcelable
    {
        public const string ActionMain = "android.intent.action.MAIN";
        public const string ActionView = "android.intent.action.VIEW";
        public const string ActionSend = "android.intent.action.SEND";
        public const string ActionSendMultiple = "android.intent.action.SEND_MULTIPLE";
        public const string ActionChooser = "android.intent.action.CHOOSER";
        public const string ActionGetContent = "android.intent.action.GET_CONTENT";
        public const string ExtraText = "android.intent.extra.TEXT";
        public const string ExtraSubject = "android.intent.extra.SUBJECT";
        public const string ExtraTitle = "android.intent.extra.TITLE";
        public const string ExtraStream = "android.intent.extra.STREAM";
        public const string ExtraIntent = "android.intent.extra.INTENT";
        public const string ExtraInitialIntents = "android.intent.extra.INITIAL_INTENTS";

        readonly Dictionary<string, object?> extras = [];

        public Intent()
        {
        }

        public Intent(string? action) => Action = action;

        public Intent(string? action, Android.Net.Uri? uri) : this(action) => Data = uri;

        public string? Action { get; set; }
        public Android.Net.Uri? Data { get; private set; }
        public string? Type { get; private set; }
        public string? Package { get; private set; }
        public ActivityFlags Flags { get; set; }
        public ClipData? ClipData { get; set; }

        public Intent SetAction(string? action) => With(() => Action = action);
        public Intent SetData(Android.Net.Uri? data) => With(() => Data = data);
        public Intent SetType(string? type) => With(() => Type = type);
        public Intent SetPackage(string? package) => With(() => Package = package);
        public Intent AddFlags(ActivityFlags flags) => With(() => Flags |= flags);
        public Intent PutExtra(string name, string? value) => With(() => extras[name] = value);
        public Intent PutExtra(string name, IParcelable? value) => With(() => extras[name] = value);
        public Intent PutExtra(string name, IParcelable[]? value) => With(() => extras[name] = value);
        public Intent PutParcelableArrayListExtra(string name, IList<IParcelable>? value) => With(() => extras[name] = value?.ToList());

        public string? GetStringExtra(string name) => extras.GetValueOrDefault(name) as string;
        public Java.Lang.ICharSequence? GetCharSequenceExtra(string name) => GetStringExtra(name) is { } text ? new Java.Lang.String(text) : null;
        public Java.Lang.Object? GetParcelableExtra(string name) => extras.GetValueOrDefault(name) as Java.Lang.Object;
        public IParcelable[]? GetParcelableArrayExtra(string name) => extras.GetValueOrDefault(name) as IParcelable[];
        public System.Collections.IList? GetParcelableArrayListExtra(string name) => extras.GetValueOrDefault(name) as System.Collections.IList;

        /// <summary>The system's chooser, asking the user which app takes <paramref name="target"/>.</summary>
        public static Intent? CreateChooser(Intent? target, string? title) =>
            new Intent(ActionChooser).PutExtra(ExtraIntent, target).PutExtra(ExtraTitle, title);

        Intent With(Action change)
        {
            change();
            return this;
        }
    }

    public class ClipData : Java.Lang.Object
    {
        readonly List<Item> items;

        public ClipData(string? label, string[] mimeTypes, Item item) => items = [item];

        public int ItemCount => items.Count;

        public Item? GetItemAt(int index) => items[index];

        public void AddItem(Item item) => items.Add(item);

        public class Item(Android.Net.Uri? uri) : Java.Lang.Object
        {
            public Android.Net.Uri? Uri => uri;
        }
    }

    public class ContentValues : Java.Lang.Object
    {
        internal readonly Dictionary<string, string?> Values = [];

        public void Put(string key, string? value) => Values[key] = value;
    }

    /// <summary>Reads other apps' registered files, and keeps MediaStore's rows as files under Device's folder.</summary>
    public class ContentResolver : Java.Lang.Object
    {
        public const string SchemeContent = "content";

        public ICursor? Query(Android.Net.Uri uri, string[]? projection, string? selection, string[]? selectionArgs, string? sortOrder)
        {
            // A provider that did not grant the uri refuses it, as Android does.
            var file = Device.Provided.GetValueOrDefault(uri.ToString()) ?? throw new Java.Lang.SecurityException("Permission Denial: " + uri);
            var columns = projection ?? [Android.Provider.OpenableColumns.DisplayName, Android.Provider.OpenableColumns.Size];
            return new Row(columns, columns.Select(column => column switch
            {
                Android.Provider.OpenableColumns.DisplayName => (object?)file.Name,
                Android.Provider.OpenableColumns.Size => file.Size,
                _ => null
            }).ToArray());
        }

        public string? GetType(Android.Net.Uri uri) => Device.Provided.GetValueOrDefault(uri.ToString())?.Mime;

        public Android.Net.Uri? Insert(Android.Net.Uri collection, ContentValues? values) => Device.Insert(collection, values?.Values ?? []);

        public Stream? OpenOutputStream(Android.Net.Uri uri) => Device.Rows.TryGetValue(uri.ToString(), out var path) ? File.Create(path) : null;

        public int Delete(Android.Net.Uri uri, string? where, string[]? selectionArgs)
        {
            if (!Device.Rows.TryRemove(uri.ToString(), out var path))
            {
                return 0;
            }

            File.Delete(path);
            return 1;
        }
    }

    public class ActivityNotFoundException(string message) : Java.Lang.Throwable(message);
}

namespace Android.Content.PM
{
    public enum Permission
    {
        Denied = -1,
        Granted = 0
    }

    [Flags]
    public enum ApplicationInfoFlags
    {
        Debuggable = 0x2
    }

    public class ApplicationInfo : Java.Lang.Object
    {
        public ApplicationInfoFlags Flags { get; set; }
        public int Icon { get; set; }
    }

    public class PackageInfo : Java.Lang.Object
    {
        public string? VersionName { get; set; }
    }

    /// <summary>Knows the one installed app and the device's features.</summary>
    public class PackageManager : Java.Lang.Object
    {
        public const string FeatureCameraAny = "android.hardware.camera.any";

        public PackageInfo? GetPackageInfo(string packageName, int flags) =>
            packageName == Device.Package ? new PackageInfo { VersionName = Device.Version } : null;

        public Intent? GetLaunchIntentForPackage(string packageName) =>
            packageName == Device.Package ? new Intent(Intent.ActionMain).SetPackage(packageName) : null;

        public bool HasSystemFeature(string name) => Device.Features.Contains(name);
    }
}

namespace Android.Content.Res
{
    public class Resources : Java.Lang.Object
    {
        /// <summary>The id of a resource the app ships, 0 when it has none of that name.</summary>
        public int GetIdentifier(string name, string? defType, string? defPackage) =>
            defPackage == Device.Package ? Device.Resources.GetValueOrDefault($"{defType}/{name}") : 0;
    }
}
