// Stand-in for the Android system: what it does for the app is recorded in Device, and Launcher
// drives the app's lifecycle on a main thread that runs Avalonia's dispatcher, as Android's looper does.
using System.Collections.Concurrent;
using System.Xml.Linq;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Runtime;
using Avalonia.Threading;

namespace AndroidHost
{
    /// <summary>The device: its storage folder, what it was asked to do, and what the host decides for it.</summary>
    public static class Device
    {
        static int rows;

        /// <summary>A file another app's provider serves.</summary>
        public record ProvidedFile(string Name, long? Size, string? Mime);

        public static string Root { get; internal set; } = Path.GetTempPath();
        public static string? Package { get; internal set; }
        public static string? Version { get; internal set; }
        public static ApplicationInfo Info { get; } = new();

        public static ConcurrentQueue<Intent> Started { get; } = new();
        public static ConcurrentQueue<string> Toasts { get; } = new();
        public static ConcurrentQueue<Notification> Notifications { get; } = new();
        public static ConcurrentQueue<string> PrintJobs { get; } = new();
        public static ConcurrentQueue<string> Scanned { get; } = new();
        public static ConcurrentQueue<(string[] Permissions, int Code)> Asked { get; } = new();
        public static ConcurrentDictionary<string, bool> Granted { get; } = new();
        public static ConcurrentDictionary<string, int> Refusals { get; } = new();
        public static ConcurrentDictionary<string, ProvidedFile> Provided { get; } = new();
        public static ConcurrentDictionary<string, string> Rows { get; } = new();
        public static ConcurrentDictionary<string, int> Resources { get; } = new();
        public static HashSet<string> Features { get; } = [PackageManager.FeatureCameraAny];

        /// <summary>Which intents no installed app takes.</summary>
        public static Func<Intent, bool> NoApp { get; set; } = _ => false;

        /// <summary>Serves a file from another app's provider, and gives its content uri.</summary>
        public static Android.Net.Uri Provide(string authority, string name, long? size, string? mime)
        {
            var uri = Android.Net.Uri.Parse($"content://{authority}/{Interlocked.Increment(ref rows)}");
            Provided[uri.ToString()] = new ProvidedFile(name, size, mime);
            return uri;
        }

        internal static void Start(Intent? intent)
        {
            if (intent is null || NoApp(intent))
            {
                throw new ActivityNotFoundException($"No Activity found to handle {intent?.Action} {intent?.Data}");
            }

            Started.Enqueue(intent);
        }

        /// <summary>A MediaStore row: a file named by its values under the public folder of its collection.</summary>
        internal static Android.Net.Uri Insert(Android.Net.Uri collection, Dictionary<string, string?> values)
        {
            var folder = values.GetValueOrDefault("relative_path")
                ?? (collection.ToString().Contains("/images/") ? Android.OS.Environment.DirectoryPictures : Android.OS.Environment.DirectoryDownloads);
            var path = Path.Combine(Root, folder, values.GetValueOrDefault("_display_name") ?? "untitled");
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            var uri = Android.Net.Uri.Parse($"{collection}/{Interlocked.Increment(ref rows)}");
            Rows[uri.ToString()] = path;
            return uri;
        }
    }

    /// <summary>Starts the app and calls its activity as the system does, on the app's main thread.</summary>
    public static class Launcher
    {
        public static Activity? Activity { get; private set; }

        /// <summary>
        /// Installs the app that <paramref name="manifest"/> describes with its storage in
        /// <paramref name="folder"/>, then creates its application object and activity and starts it
        /// with <paramref name="intent"/>. Once per process: Avalonia starts once.
        /// </summary>
        public static void Launch<TApplication, TActivity>(string manifest, string folder, Intent intent, Bundle? savedInstanceState = null)
            where TApplication : Application, new()
            where TActivity : Activity, new()
        {
            XNamespace android = "http://schemas.android.com/apk/res/android";
            var app = XDocument.Load(manifest).Root!;
            Device.Package = (string?)app.Attribute("package");
            Device.Version = (string?)app.Attribute(android + "versionName");
            Device.Root = Directory.CreateDirectory(folder).FullName;
            var ready = new TaskCompletionSource();
            var main = new Thread(() =>
            {
                try
                {
                    Application.Context = new TApplication();
                    Activity = new TActivity { Intent = intent };
                    Activity.OnCreate(savedInstanceState);
                    Activity.OnResume();
                    ready.SetResult();
                }
                catch (Exception error)
                {
                    ready.SetException(error);
                    return;
                }

                Dispatcher.UIThread.MainLoop(CancellationToken.None);
            })
            { IsBackground = true, Name = "main" };
            main.Start();
            ready.Task.GetAwaiter().GetResult();
        }

        /// <summary>Runs <paramref name="work"/> on the main thread after the jobs queued before it; a failure is raised as the runtime does.</summary>
        public static T Run<T>(Func<T> work)
        {
            try
            {
                return Dispatcher.UIThread.Invoke(work, DispatcherPriority.Background);
            }
            catch (Exception error)
            {
                AndroidEnvironment.Raise(error);
                throw;
            }
        }

        public static void Run(Action work) => Run(() =>
        {
            work();
            return true;
        });

        public static void NewIntent(Intent intent) => Run(() => Activity!.OnNewIntent(intent));

        public static void Pause() => Run(() => Activity!.OnPause());

        public static void Resume() => Run(() => Activity!.OnResume());

        public static void Result(int requestCode, Result resultCode, Intent? data) => Run(() => Activity!.OnActivityResult(requestCode, resultCode, data));

        /// <summary>The user answers the oldest permission prompt, granting or refusing all that it asks.</summary>
        public static void Answer(bool grant)
        {
            if (!Device.Asked.TryDequeue(out var asked))
            {
                throw new InvalidOperationException("No permission prompt is open");
            }

            foreach (var permission in asked.Permissions)
            {
                if (grant)
                {
                    Device.Granted[permission] = true;
                }
                else
                {
                    Device.Refusals.AddOrUpdate(permission, 1, (_, count) => count + 1);
                }
            }

            var results = asked.Permissions.Select(_ => grant ? Permission.Granted : Permission.Denied).ToArray();
            Run(() => Activity!.OnRequestPermissionsResult(asked.Code, asked.Permissions, results));
        }

        /// <summary>The user taps a notification: an intent for this app reaches its activity, any other goes to its app.</summary>
        public static void Tap(Notification notification)
        {
            var intent = notification.ContentIntent!.Intent;

            if (intent.Package == Device.Package)
            {
                NewIntent(intent);
            }
            else
            {
                Device.Start(intent);
            }
        }
    }
}
