using Android.Content;
using Android.OS;

using Avalonia.Android;

namespace Lordador.NativeShell.Android;

/// <summary>The one activity every Lordador application on Android is built from.</summary>
/// <remarks>
/// Everything about one specific application (its designation, its text, its page, and whether
/// it takes what other applications send) belongs to its <see cref="AndroidShellApp"/>, not here.
/// </remarks>
public abstract class ShellActivity : AvaloniaMainActivity
{
    /// <summary>The request code the activity uses to ask another activity for a file.</summary>
    public const int FileChooserRequest = 4101;

    /// <summary>The activity currently in front of the screen, if any.</summary>
    public static ShellActivity? Current { get; private set; }

    /// <summary>Whether this activity is in the foreground right now.</summary>
    public bool IsInForeground { get; private set; }

    /// <inheritdoc />
    protected override void OnCreate(Bundle? savedInstanceState)
    {
        // Set before base.OnCreate so anything Avalonia starts during creation already sees this
        // activity.
        Current = this;
        AndroidLog.Start(this);
        base.OnCreate(savedInstanceState);

        if (ShareIntent.IsShare(Intent))
        {
            // A repeat of one already taken is not a second share.
            if (!ShareIntent.Repeated(Intent, savedInstanceState))
            {
                Take(Intent!);
            }
        }
        else
        {
            // Any other intent, including the launcher's, goes here; only VIEW with data opens
            // anything.
            OpenFrom(Intent);
        }
    }

    /// <inheritdoc />
    protected override void OnNewIntent(Intent? intent)
    {
        base.OnNewIntent(intent);

        if (ShareIntent.IsShare(intent))
        {
            // Reopened from recents, or the system bringing it back: the flag tells them apart.
            if (!ShareIntent.Repeated(intent, null))
            {
                Take(intent!);
            }
        }
        else
        {
            OpenFrom(intent);
        }
    }

    /// <inheritdoc />
    protected override void OnResume()
    {
        base.OnResume();
        IsInForeground = true;
    }

    /// <inheritdoc />
    protected override void OnPause()
    {
        // Cleared before base so nothing running during the pause sees the activity as in front.
        IsInForeground = false;
        base.OnPause();
    }

    /// <inheritdoc />
    protected override void OnActivityResult(int requestCode, global::Android.App.Result resultCode, Intent? data)
    {
        base.OnActivityResult(requestCode, resultCode, data);

        if (requestCode == FileChooserRequest)
        {
            // Any other request code belongs to someone else and is left alone.
            AndroidPlatform.Instance?.DeliverFiles(resultCode, data);
        }
    }

    /// <inheritdoc />
    public override void OnRequestPermissionsResult(int requestCode, string[] permissions, [global::Android.Runtime.GeneratedEnum] global::Android.Content.PM.Permission[] grantResults)
    {
        base.OnRequestPermissionsResult(requestCode, permissions, grantResults);
        AndroidPlatform.Instance?.Answered(requestCode);
    }

    /// <summary>Read a share, then hand it to the application object. The reading takes another activity's word for the bytes, so off the activity's thread; the user sees the result when it is ready, not through the launch stalling.</summary>
    private void Take(Intent intent)
    {
        // Read before the share is even parsed; before start this is the default true, not the
        // app's own setting.
        if (!AndroidShellApp.ReceivesShares)
        {
            return; // The application takes no shares.
        }

        // The application context outlives this activity, so a read still running after the
        // activity goes away has a context to query.
        var context = ApplicationContext ?? this;
        _ = Task.Run(() => AndroidShellApp.Receive(ShareIntent.Read(context, intent)));
    }

    /// <summary>Open the address a VIEW intent carries.</summary>
    private static void OpenFrom(Intent? intent)
    {
        if (intent?.Action != Intent.ActionView || intent.Data is null)
        {
            return;
        }

        // A data uri that does not parse as an absolute address is dropped without a word.
        if (Uri.TryCreate(intent.Data.ToString(), UriKind.Absolute, out var target))
        {
            AndroidShellApp.Open(target);
        }
    }
}
