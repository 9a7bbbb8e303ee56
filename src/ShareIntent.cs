using Android.Content;
using Android.Provider;

namespace Lordador.NativeShell.Android;

/// <summary>
/// What another application sent here, read out of the intent.
/// <para>
/// Only ACTION_SEND and ACTION_SEND_MULTIPLE: VIEW is an address someone asked to open, and is
/// already handled where they are handled. Only provider uris the sender granted as it sent them,
/// and not an application's own: every uri the wrapper hands a page comes from its own provider,
/// and the page can be scripted, so the two views of "a file" must not meet.
/// </para>
/// </summary>
public static class ShareIntent
{
    /// <summary>Whether the intent is one of the two actions the contract is about.</summary>
    public static bool IsShare(Intent? intent) => intent?.Action is Intent.ActionSend or Intent.ActionSendMultiple;

    /// <summary>The share, or nothing: quietly for a message we cannot read, not crashing the application to say so.</summary>
    public static IncomingShare? Read(Context context, Intent? intent)
    {
        if (!IsShare(intent))
        {
            return null;
        }

        try
        {
            // The throw is caught only as a Java throwable; .NET exceptions from reading pass on
            // to the caller.
            return Describe(context, intent!);
        }
        catch (Java.Lang.Throwable error)
        {
            // All of the intent comes from another application: malformed bundles, cursors an
            // application cannot read, what android throws at an intent that names the component.
            AndroidLog.Write("share: " + error.GetType().Name + " while reading what was shared");

            return null;
        }
    }

    /// <summary>Both actions together: what the sender declared, and the streams themselves.</summary>
    private static IncomingShare Describe(Context context, Intent intent)
    {
        var text = intent.GetCharSequenceExtra(Intent.ExtraText)?.ToString();
        var title = intent.GetStringExtra(Intent.ExtraSubject) ?? intent.GetStringExtra(Intent.ExtraTitle);
        // DistinctBy on the string form: a sender listing the same uri in clip data and extras, or
        // twice, yields one file.
        var files = Streams(intent)

            // Content uris of other applications' providers only; the application's own are
            // never taken as a share.
            .Where(uri => Readable(context, uri))
            .DistinctBy(uri => uri.ToString())
            .Select(uri => Describe(context, uri, intent.Type))
            .OfType<SharedFile>()
            .ToArray();

        return IncomingShare.Of(text, title, files);
    }

    private static List<global::Android.Net.Uri> Streams(Intent intent)
    {
        var clip = intent.ClipData;
        var all = Enumerable.Range(0, clip?.ItemCount ?? 0)
            .Select(index => clip!.GetItemAt(index)?.Uri)
            .Where(uri => uri is not null)
            .ToList();

        // Clip data wins when it has any uri; the extras are read only when it is empty.
        if (all.Count > 0)
        {
            return all!;
        }

        // Some senders put the streams in the extras only, not in the clip data.
        if (intent.Action == Intent.ActionSendMultiple)
        {
            return (intent.GetParcelableArrayListExtra(Intent.ExtraStream)?.OfType<global::Android.Net.Uri>().ToList()) ?? [];
        }

#pragma warning disable CS0618 // The typed getter is Tiramisu's; earlier API levels only have this one.

        // SEND carries a single stream; anything but a uri there gives an empty list.
        return intent.GetParcelableExtra(Intent.ExtraStream) is global::Android.Net.Uri one ? [one] : [];
#pragma warning restore CS0618
    }

    /// <summary>
    /// Only content uris with an authority count; file uris and the like are never read.
    /// </summary>
    private static bool Readable(Context context, global::Android.Net.Uri uri) =>
        string.Equals(uri.Scheme, ContentResolver.SchemeContent, StringComparison.OrdinalIgnoreCase)
        && !string.IsNullOrEmpty(uri.Authority)

        // A provider named for the application whose bytes they are is its own, granted or not.
        && !uri.Authority!.Split(';').Any(authority => Ours(context, authority));

    private static bool Ours(Context context, string authority) =>
        !string.IsNullOrEmpty(context.PackageName)
        && (string.Equals(authority, context.PackageName, StringComparison.OrdinalIgnoreCase)
            || authority.StartsWith(context.PackageName + ".", StringComparison.OrdinalIgnoreCase));

    /// <summary>What the provider says about the file, and the provider for the rest.</summary>
    private static SharedFile? Describe(Context context, global::Android.Net.Uri uri, string? intentType)
    {
        try
        {
            string? name = null;
            // -1 stands for a size the provider did not report.
            long size = -1;

            using (var cursor = context.ContentResolver?.Query(uri, [OpenableColumns.DisplayName, OpenableColumns.Size], null, null, null))
            {
                if (cursor is not null && cursor.MoveToFirst())
                {
                    var column = cursor.GetColumnIndex(OpenableColumns.DisplayName);

                    if (column >= 0 && !cursor.IsNull(column))
                    {
                        name = cursor.GetString(column);
                    }

                    column = cursor.GetColumnIndex(OpenableColumns.Size);

                    if (column >= 0 && !cursor.IsNull(column))
                    {
                        size = cursor.GetLong(column);
                    }
                }
            }

            var mime = context.ContentResolver?.GetType(uri);

            if (string.IsNullOrWhiteSpace(mime) && intentType is { } kind && !kind.Contains('*'))
            {
                mime = kind;
            }

            return new SharedFile
            {
                Name = ShellView.SafeFileName(string.IsNullOrWhiteSpace(name) ? uri.LastPathSegment : name),
                Mime = string.IsNullOrWhiteSpace(mime) ? "application/octet-stream" : mime!,
                Size = size,
                Source = uri.ToString()
            };
        }
        catch (Java.Lang.Throwable error)
        {
            AndroidLog.Write("share: " + error.GetType().Name + " on a shared file");

            return null;
        }
    }

    /// <summary>
    /// Whether the intent is one already taken, handed over again.
    /// <para>
    /// An activity recreated with saved state, or relaunched from recents (marked with
    /// <see cref="ActivityFlags.LaunchedFromHistory"/>), carries the same share it did before,
    /// and it must not be read once per time it is shown.
    /// </para>
    /// </summary>
    public static bool Repeated(Intent? intent, global::Android.OS.Bundle? savedInstanceState) =>
        savedInstanceState is not null
        || ((intent?.Flags ?? 0) & ActivityFlags.LaunchedFromHistory) != 0;
}
