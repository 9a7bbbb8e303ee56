namespace Lordador.NativeShell;

/// <summary>What one app declares: its name, its page, and the shell features it uses.</summary>
public sealed class ShellApp
{
    /// <summary>The app's name, shown in notifications and print jobs.</summary>
    public required string Name { get; init; }

    /// <summary>The app's start page; every address with its scheme, host and port is an app page.</summary>
    public required Uri Start { get; init; }

    /// <summary>The folder under Downloads that the app saves into; the app's name unless set.</summary>
    public string DownloadsName
    {
        get => field ?? Name;
        init;
    }

    /// <summary>Whether the app takes what other apps share with it.</summary>
    public bool ReceivesShares { get; init; }

    /// <summary>The shell features the app uses.</summary>
    public ShellFeatures Features { get; init; }

    /// <summary>Where the newest release is described (<c>{"version": "1.4.0"}</c>); none: no update check finds one.</summary>
    public Uri? LatestRelease { get; init; }

    /// <summary>Where a newer release is got; none: the update notice leads to the start page.</summary>
    public Uri? GetTheApp { get; init; }

    /// <summary>The strings the shell shows the user.</summary>
    public ShellTexts Texts { get; init; } = new();
}

/// <summary>The strings the shell shows the user, in plain English unless an app sets its own.</summary>
public class ShellTexts
{
    public string StorageBlocked { get; init; } = "Storage access is off, so the file was not saved.";
    public string ChannelName { get; init; } = "Notifications";
    public string Share { get; init; } = "Share";
    public string ChooseFile { get; init; } = "Choose a file";
    public string CameraBlocked { get; init; } = "Camera access is off. Turn it on in the app's settings.";
    public string MicrophoneBlocked { get; init; } = "Microphone access is off. Turn it on in the app's settings.";
    public string UpdateAvailableTitle { get; init; } = "Update available";
    public string UpdateAvailableBody { get; init; } = "A newer version of the app is ready. Tap to get it.";

    /// <summary>Tells where a file was saved.</summary>
    public virtual string Saved(string where) => $"Saved to {where}";
}

/// <summary>The shell features an app can use.</summary>
[Flags]
public enum ShellFeatures
{
    None = 0,
    Camera = 1,
    Microphone = 2,
    Updates = 4
}

/// <summary>Turns the feature switches into words.</summary>
public static class ShellFeatureSwitches
{
    /// <summary>The features as one short word list for the log, such as <c>camera,updates</c>.</summary>
    public static string Describe(ShellFeatures features) =>
        features.ToString().ToLowerInvariant().Replace(" ", string.Empty);
}
