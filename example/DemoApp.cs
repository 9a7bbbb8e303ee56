using Avalonia.Android;
using Lordador.NativeShell;
using Lordador.NativeShell.Android;

namespace Demo;

/// <summary>The demo app as a user of the shell makes it.</summary>
public class DemoApp : AndroidShellApp
{
    public static readonly Uri Start = new("https://app.example.com/");

    /// <inheritdoc />
    protected override ShellApp App { get; } = new()
    {
        Name = "Demo",
        Start = Start,
        ReceivesShares = true,
        Features = ShellFeatures.Camera | ShellFeatures.Updates,
        // DEMO_RELEASE points the update check at a release address, such as one on this machine.
        LatestRelease = Uri.TryCreate(Environment.GetEnvironmentVariable("DEMO_RELEASE"), UriKind.Absolute, out var release) ? release : null
    };
}

public class MainActivity : ShellActivity;

public class MainApplication : AvaloniaAndroidApplication<DemoApp>;
