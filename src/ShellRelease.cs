using System.Net;
using System.Net.Http.Json;
using System.Text.Json;

namespace Lordador.NativeShell;

/// <summary>The newest release of the app, as its release address describes it.</summary>
public sealed class ShellRelease
{
    private static readonly HttpClient Http = new();

    public string? Version { get; init; }

    /// <summary>
    /// Reads the newest release from <paramref name="address"/>; null when there is no address or
    /// no release yet (404). A server that fails or a body that is not a release throws.
    /// </summary>
    public static async Task<ShellRelease?> Latest(Uri? address, CancellationToken ct)
    {
        if (address is null)
        {
            return null;
        }

        using var response = await Http.GetAsync(address, ct);

        if (response.StatusCode == HttpStatusCode.NotFound)
        {
            return null;
        }

        response.EnsureSuccessStatusCode();

        return await response.Content.ReadFromJsonAsync<ShellRelease>(JsonSerializerOptions.Web, ct);
    }

    /// <summary>Whether <paramref name="release"/> is greater than the running <paramref name="version"/>; a missing or unreadable one never is.</summary>
    public static bool IsNewer(ShellRelease? release, string version) =>
        Parse(release?.Version) is { } latest && Parse(version) is { } running && latest > running;

    /// <summary>A version with its missing parts as zero, so that 1.4 and 1.4.0 are equal.</summary>
    private static System.Version? Parse(string? text) =>
        System.Version.TryParse(text, out var version)
            ? new System.Version(version.Major, version.Minor, Math.Max(version.Build, 0), Math.Max(version.Revision, 0))
            : null;
}
