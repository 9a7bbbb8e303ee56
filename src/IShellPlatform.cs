using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Platform;

namespace Lordador.NativeShell;

/// <summary>What a platform offers the shell around its page.</summary>
public interface IShellPlatform
{
    /// <summary>Whether <see cref="Share"/> reaches the system's sharing.</summary>
    bool CanShare { get; }

    /// <summary>Saves bytes where the user finds downloads, and tells where.</summary>
    Task SaveFile(string fileName, string? mimeType, byte[] content, CancellationToken ct = default);

    /// <summary>Prints the page.</summary>
    Task Print(NativeWebView view, CancellationToken ct = default);

    /// <summary>Opens an address in the app that handles it.</summary>
    void OpenExternal(Uri target);

    /// <summary>Shows a notification that opens <paramref name="open"/> when tapped.</summary>
    void Notify(string title, string body, Uri? open);

    /// <summary>Hands text and a link to the system's sharing.</summary>
    void Share(string? title, string? text, Uri? link);

    /// <summary>Leaves the app, as back at the start of its page's history does.</summary>
    void Leave();

    /// <summary>Keeps one diagnostic line.</summary>
    void Report(string message);

    /// <summary>Paints the view and the system bars in <paramref name="color"/>.</summary>
    void Theme(Control view, Color color);

    /// <summary>Takes the native web view once it exists; <paramref name="follow"/> opens where a new window goes.</summary>
    void Attach(IPlatformHandle? webView, Action<Uri?>? follow);
}

/// <summary>Which addresses may leave the shell for another app.</summary>
public static class NavigationPolicy
{
    /// <summary>Whether <paramref name="target"/> is a web address or a phone action; files, scripts and the like never leave.</summary>
    public static bool IsExternal(Uri target) =>
        target.IsAbsoluteUri && target.Scheme.ToLowerInvariant() is "http" or "https" or "mailto" or "tel" or "sms" or "geo";
}

/// <summary>Picks the light or dark theme for a page colour.</summary>
public static class ShellTheme
{
    /// <summary>Whether <paramref name="color"/> is dark: its luminance is below one half.</summary>
    public static bool IsDark(Color color) => (0.2126 * color.R + 0.7152 * color.G + 0.0722 * color.B) / 255 < 0.5;
}
