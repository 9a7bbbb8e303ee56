using System.Threading;

using Lordador.NativeShell;

using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Threading;
using Avalonia.Themes.Fluent;

namespace Lordador.NativeShell.Android;

/// <summary>The <see cref="Avalonia.Application" /> every Lordador app derives from.</summary>
public abstract class AndroidShellApp : Application
{
    /// <summary>Guards the shell view, the share waiting for it, and whether shares are taken.</summary>
    private static readonly Lock Gate = new();

    /// <summary>
    /// Set once the main view exists; until then links and shares are parked in the two fields
    /// below instead of posted to a view that is not there.
    /// </summary>
    private static ShellView? shell;
    /// <summary>
    /// Read outside the gate, so only the one link that arrives before the view is kept; a later
    /// one before start replaces it.
    /// </summary>
    private static Uri? pending;
    private static IncomingShare? pendingShare;
    /// <summary>
    /// Starts true so a share arriving before start is read and held; the app's own setting
    /// replaces it once options exist.
    /// </summary>
    private static bool receivesShares = true;

    /// <summary>
    /// The application's designation, text, and page.
    /// <para>Anything about one specific app belongs here, not on the activity: Avalonia calls this
    /// class with reflection, before an action can say anything.</para>
    /// </summary>
    protected abstract ShellApp App { get; }

    /// <inheritdoc />
    public override void Initialize() => Styles.Add(new FluentTheme());

    /// <inheritdoc />
    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is ISingleViewApplicationLifetime single)
        {
            var context = global::Android.App.Application.Context;
            // Falls back to "1.0.0" when the package manager gives no version, so an update check
            // still has something to compare against.
            var version = context.PackageManager?.GetPackageInfo(context.PackageName ?? string.Empty, 0)?.VersionName
                          ?? "1.0.0";

            var options = ShellOptions.Create(App, GetType().Assembly, context.FilesDir?.AbsolutePath ?? string.Empty, version,
                (context.ApplicationInfo?.Flags & global::Android.Content.PM.ApplicationInfoFlags.Debuggable) != 0, pending);
            // Cleared once handed to the options, so the starting link is opened by the view and
            // not kept for a second start.
            pending = null;

            AndroidLog.Write($"start {options.App.Name} {options.Version} features={ShellFeatureSwitches.Describe(options.Features)}");
            var platform = AndroidPlatform.Create(options);
            var view = new ShellView(options, platform);
            single.MainView = view;
            IncomingShare? waiting;

            // The view, the share setting and the held share change together under the gate, so a
            // share racing this start is either taken here or posted to the new view, never lost
            // between them.
            using (Gate.EnterScope())
            {
                shell = view;
                receivesShares = options.App.ReceivesShares;
                waiting = pendingShare;
                pendingShare = null;
            }

            // Outside the gate and on the UI thread already; a null share is passed through as
            // nothing waiting.
            view.Receive(waiting);

            if (options.Has(ShellFeatures.Updates))
            {
                // Not awaited: startup goes on while the check runs on the pool, and the check
                // reports its own failures.
                _ = Task.Run(() => AndroidUpdates.Check(options, platform));
            }
        }

        base.OnFrameworkInitializationCompleted();
    }

    /// <summary>Open an address another application asked this one to open.</summary>
    public static void Open(Uri target)
    {
        // Before start there is no view to post to; the link waits in pending for the options to
        // pick up.
        if (shell is null)
        {
            pending = target;

            return;
        }

        // Captures shell by reference, so the lambda reads the field when it runs on the UI
        // thread.
        Dispatcher.UIThread.Post(() => shell.Open(target));
    }

    /// <summary>
    /// Whether the application takes what other applications send to it.
    /// </summary>
    public static bool ReceivesShares
    {
        get { using (Gate.EnterScope()) return receivesShares; }
    }

    /// <summary>
    /// Receive what was shared with the application.
    /// <para>
    /// Called from a background task the activity starts once it has read the share out of the intent.
    /// Held until the window exists; one share at a time, which is what an intent is.
    /// </para>
    /// </summary>
    public static void Receive(IncomingShare? share)
    {
        if (share is null)
        {
            return;
        }

        AndroidLog.Write($"share received: {share.Files.Length} file(s), text {(string.IsNullOrEmpty(share.Text) ? "no" : "yes")}");
        ShellView? view;

        using (Gate.EnterScope())
        {
            view = shell;

            if (view is null)
            {
                // Only one share is kept; a second before the view exists replaces the first.
                pendingShare = share; // The window does not exist yet; the application object waits for it.
            }
        }

        if (view is not null)
        {
            // Posted outside the gate so the UI thread is never waited on while the lock is held.
            Dispatcher.UIThread.Post(() => view.Receive(share));
        }
    }

    /// <summary>What the installed page has been handed, by whichever path handed it here.</summary>
    public static IncomingShare? Shared(Uri page) => shell?.SharedFor(page);
}
