using System.Reflection;

namespace Lordador.NativeShell;

/// <summary>The app, and what the platform knows about this installation of it.</summary>
public sealed class ShellOptions
{
    public required ShellApp App { get; init; }

    /// <summary>The assembly that holds the app.</summary>
    public required Assembly Assembly { get; init; }

    /// <summary>The app's own files folder.</summary>
    public required string Folder { get; init; }

    /// <summary>The installed version, compared with the newest release.</summary>
    public required string Version { get; init; }

    public bool Debuggable { get; init; }

    /// <summary>The address handed in before start; the view opens it first.</summary>
    public Uri? Link { get; init; }

    public ShellTexts Texts => App.Texts;

    public Uri Start => App.Start;

    public ShellFeatures Features => App.Features;

    /// <summary>Options for <paramref name="app"/> as installed.</summary>
    public static ShellOptions Create(ShellApp app, Assembly assembly, string folder, string version, bool debuggable, Uri? link) =>
        new() { App = app, Assembly = assembly, Folder = folder, Version = version, Debuggable = debuggable, Link = link };

    /// <summary>Whether the app uses <paramref name="feature"/>.</summary>
    public bool Has(ShellFeatures feature) => (Features & feature) == feature;

    /// <summary>Whether <paramref name="page"/> is the app's own: the same scheme, host and port as its start page.</summary>
    public bool IsAppPage(Uri page) =>
        page.IsAbsoluteUri
        && string.Equals(page.Scheme, Start.Scheme, StringComparison.OrdinalIgnoreCase)
        && string.Equals(page.Host, Start.Host, StringComparison.OrdinalIgnoreCase)
        && page.Port == Start.Port;
}
