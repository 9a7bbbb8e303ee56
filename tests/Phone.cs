/*
 * Boots the demo Android app once per test process and gives tests handles into it: the Avalonia
 * main view, the native web view, the platform object, the shell log and a local HTTP server for
 * release and download replies. Launched runs the launch lazily, so the first test that reads
 * Started or calls Fresh pays for it, and every later test shares the same app and device state.
 * Fresh resets the recorded system answers between tests. Native exists only after it is first
 * read, because reading it raises the adapter event. Test parallelization is off for the assembly
 * because all tests drive this one app.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Android.Content;
using AndroidHost;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Platform;
using Demo;
using Lordador.NativeShell;
using Lordador.NativeShell.Android;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests;

/// <summary>The demo app, launched once for the process through the stand-in, as a phone runs it.</summary>
static class Phone
{
    static readonly Lazy<(Uri? Page, string Log)> Launched = new(() =>
    {
        // The release address is put into the environment before Launch, so it is already in place
        // when the app starts; the server answers it with version 2.0.0.
        Environment.SetEnvironmentVariable("DEMO_RELEASE", Server.At("/release.json", """{"version": "2.0.0"}""").ToString());
        Launcher.Launch<MainApplication, MainActivity>(Path.Combine(AppContext.BaseDirectory, "AndroidManifest.xml"),
            Directory.CreateTempSubdirectory("phone-").FullName, new Intent(Intent.ActionMain));
        // Shown and Log are read right after the launch, so Started keeps the state at start even
        // after later tests navigate.
        return (Shown, Log);
    });

    static readonly Lazy<Android.Webkit.WebView> Attached = new(() => Launcher.Run(() =>
    {
        // The web view's adapter is created: Avalonia raises AdapterCreated with the native handle.
        var native = new Android.Webkit.WebView(Launcher.Activity!);
        // Reflection fires the private AdapterCreated handlers with the native handle tagged as an
        // android.webkit.WebView, and this connects the web chrome client and download listener
        // that Chrome and the download tests use.
        Raise(Web, "AdapterCreated", new WebViewAdapterEventArgs(new PlatformHandle(native.Handle, "android.webkit.WebView")));
        return native;
    }));

    /// <summary>The page the view showed, and the log, right after start.</summary>
    public static (Uri? Page, string Log) Started => Launched.Value;

    /// <summary>
    /// These casts do not force a launch, so tests call Fresh first; before a launch, Current or
    /// the lifetime is null.
    /// </summary>
    public static ShellView View => (ShellView)((ISingleViewApplicationLifetime)Avalonia.Application.Current!.ApplicationLifetime!).MainView!;
    public static NativeWebView Web => (NativeWebView)View.Content!;
    /// <summary>
    /// Source is read through Launcher.Run so the Avalonia control is touched on its own UI thread.
    /// </summary>
    public static Uri? Shown => Launcher.Run(() => Web.Source);
    public static AndroidPlatform Platform => AndroidPlatform.Instance!;
    public static Android.Webkit.WebView Native => Attached.Value;
    public static Android.Webkit.WebChromeClient Chrome => Native.WebChromeClient!;
    /// <summary>
    /// The whole log is read on each access, so it holds every line written since launch, across
    /// all tests.
    /// </summary>
    public static string Log => File.ReadAllText(Path.Combine(Device.Root, "files", "shell.log"));
    public static Uri Start => DemoApp.Start;

    /// <summary>Starts the app if no test has, and clears what the system answered for earlier tests.</summary>
    public static void Fresh(params string[] granted)
    {
        // Reading Started forces the one-time launch.
        _ = Started;
        // These device records are shared by all tests, so stale asks or grants would satisfy
        // checks such as Device.Asked.Any() too early.
        Device.Asked.Clear();
        Device.Granted.Clear();
        Device.Refusals.Clear();
        foreach (var permission in granted)
        {
            // Each named permission is marked granted in advance, so the test need not answer a
            // request for it.
            Device.Granted[permission] = true;
        }
    }

    /// <summary>Raises a web view's event as its native adapter would; headless Avalonia has none.</summary>
    public static void Raise<T>(NativeWebView web, string handlers, T args) =>
        ((EventHandler<T>)typeof(NativeWebView).GetField(handlers, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.GetValue(web)!)(web, args);

    /// <summary>
    /// The condition is polled on the launcher thread until it holds or ten seconds pass, and the
    /// test fails with "timed out" if it never holds.
    /// </summary>
    public static void Eventually(Func<bool> condition) =>
        Assert.True(SpinWait.SpinUntil(() => Launcher.Run(condition), TimeSpan.FromSeconds(10)), "timed out");

    /// <summary>
    /// Gives the most recently started intent with this action, or null if none was started.
    /// </summary>
    public static Intent? Latest(string action) => Device.Started.LastOrDefault(intent => intent.Action == action);

    /// <summary>Runs the demo as its README says, and gives what it printed.</summary>
    public static string RunDemo(string arguments)
    {
        // Standard output is read to the end before WaitForExit, so a full pipe cannot stall the
        // child process.
        using var demo = Process.Start(new ProcessStartInfo("dotnet", $"{Path.Combine(AppContext.BaseDirectory, "Demo.dll")} {arguments}") { RedirectStandardOutput = true })!;
        var output = demo.StandardOutput.ReadToEnd();
        demo.WaitForExit();
        return output;
    }
}

/// <summary>A web server on this machine for releases and downloads.</summary>
static class Server
{
    /// <summary>
    /// Maps a request path to its status, body and optional Content-Disposition. It is concurrent
    /// because tests write entries while the listener task reads them. A second At for the same
    /// path replaces the first.
    /// </summary>
    static readonly ConcurrentDictionary<string, (int Status, string Body, string? Disposition)> Pages = new();
    /// <summary>
    /// Listening starts when Server is first used, in its static initializer.
    /// </summary>
    static readonly Uri Address = Listen();

    /// <summary>
    /// Holds the User-Agent of the latest request to any path.
    /// </summary>
    public static string? UserAgent { get; private set; }

    public static Uri At(string path, string body, int status = 200, string? disposition = null)
    {
        Pages[path] = (status, body, disposition);
        return new Uri(Address, path);
    }

    static Uri Listen()
    {
        // Binding to port 0 lets the system pick a free port, and the listener is then stopped so
        // HttpListener can take that port.
        var free = new TcpListener(IPAddress.Loopback, 0);
        free.Start();
        var address = new Uri($"http://127.0.0.1:{((IPEndPoint)free.LocalEndpoint).Port}/");
        free.Stop();
        var listener = new HttpListener { Prefixes = { address.ToString() } };
        listener.Start();
        // The serving loop never ends and runs for the life of the test process.
        _ = Task.Run(async () =>
        {
            while (true)
            {
                var context = await listener.GetContextAsync();
                UserAgent = context.Request.UserAgent;
                // A path with no entry gets 404 and an empty body.
                var (status, body, disposition) = Pages.GetValueOrDefault(context.Request.Url!.AbsolutePath, (404, "", null));
                context.Response.StatusCode = status;
                if (disposition is not null)
                {
                    context.Response.AddHeader("Content-Disposition", disposition);
                }
                await context.Response.OutputStream.WriteAsync(System.Text.Encoding.UTF8.GetBytes(body));
                context.Response.Close();
            }
        });
        return address;
    }
}
