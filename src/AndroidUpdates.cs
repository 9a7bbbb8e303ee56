using Lordador.NativeShell;

namespace Lordador.NativeShell.Android;

/// <summary>Tells the installed application that a newer release exists.
/// <para>
/// Android's package installer cannot be driven from an application without the operating
/// system's cooperation, so the honest form of "update available" is one notification that
/// opens the release to install from. The installer runs when the user chooses to, like on
/// every other platform we ship to.</para>
/// </summary>
public static class AndroidUpdates
{
    /// <summary>
    /// Ask for the latest release once, and announce an answer worth showing.
    /// <para>
    /// A quiet check: no release yet, no network, a server that is down, a body that is not what
    /// we asked for, all say "nothing to report" and nothing more. Run by the application from a
    /// background task; the application does not wait for it.
    /// </para>
    /// </summary>
    public static async Task Check(ShellOptions options, AndroidPlatform platform, CancellationToken ct = default)
    {
        try
        {
            // A missing or unreadable release is left to IsNewer to turn into no announcement,
            // keeping the check quiet.
            if (ShellRelease.IsNewer(await ShellRelease.Latest(options.App.LatestRelease, ct), options.Version))
            {
                // Without a dedicated page for getting the app, the notification leads to the
                // app's start page.
                platform.Announce(options.Texts.UpdateAvailableTitle, options.Texts.UpdateAvailableBody, options.App.GetTheApp ?? options.Start);
            }
        }
        catch (Exception error) when (error is HttpRequestException or TaskCanceledException or System.Text.Json.JsonException or InvalidOperationException)
        {
            // Only the listed kinds are caught; anything else still faults the task, which nobody
            // awaits.
            platform.Report("update check: " + error.Message);
        }
    }
}
