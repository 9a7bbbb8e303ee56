namespace Lordador.NativeShell;

/// <summary>A file another app shared, as its provider describes it.</summary>
public sealed class SharedFile
{
    public required string Name { get; init; }

    public required string Mime { get; init; }

    /// <summary>The size in bytes; -1 when the provider did not say.</summary>
    public long Size { get; init; }

    /// <summary>The address the file is read from.</summary>
    public required string Source { get; init; }
}

/// <summary>What another app shared with this one: text, a title, and files.</summary>
public sealed class IncomingShare
{
    /// <summary>The accept type with which a page's file input asks for the shared files.</summary>
    public const string SharedFiles = "shell/shared";

    public string? Text { get; private init; }

    public string? Title { get; private init; }

    public SharedFile[] Files { get; private init; } = [];

    /// <summary>A share of <paramref name="text"/>, <paramref name="title"/> and <paramref name="files"/>; blank text or title is none.</summary>
    public static IncomingShare Of(string? text, string? title, SharedFile[] files) => new()
    {
        Text = string.IsNullOrWhiteSpace(text) ? null : text,
        Title = string.IsNullOrWhiteSpace(title) ? null : title,
        Files = files
    };

    /// <summary>Whether a page's file input asks for the shared files rather than the user's choice.</summary>
    public static bool AsksForShared(string[]? acceptTypes) =>
        acceptTypes?.Any(type => string.Equals(type?.Trim(), SharedFiles, StringComparison.OrdinalIgnoreCase)) == true;

    /// <summary>Whether every shared file is of a type the other accept types ask for (none given: any).</summary>
    public bool AskedBy(string[]? acceptTypes)
    {
        var wanted = (acceptTypes ?? [])
            .Select(type => type?.Trim() ?? string.Empty)
            .Where(type => type.Length > 0 && !string.Equals(type, SharedFiles, StringComparison.OrdinalIgnoreCase))
            .ToArray();

        return wanted.Length == 0 || Files.All(file => wanted.Any(type => Accepts(type, file)));
    }

    /// <summary>An accept type takes a file by extension (<c>.pdf</c>), by family (<c>image/*</c>) or by exact type.</summary>
    private static bool Accepts(string type, SharedFile file) =>
        type.StartsWith('.') ? file.Name.EndsWith(type, StringComparison.OrdinalIgnoreCase)
        : type.EndsWith("/*") ? type == "*/*" || file.Mime.StartsWith(type[..^1], StringComparison.OrdinalIgnoreCase)
        : string.Equals(type, file.Mime, StringComparison.OrdinalIgnoreCase);
}
