/*
 * Checks the shell's decision rules directly, without the launched app. It covers which addresses
 * leave for other apps, what counts as an app page, how file names are cleaned, how shared files
 * match a file input, how releases compare, when a colour counts as dark and when a share intent
 * is a repeat.
 */
using Android.Content;
using Avalonia.Media;
using Lordador.NativeShell;
using Lordador.NativeShell.Android;

namespace Tests;

/// <summary>The rules that the jobs rest on.</summary>
public class RuleTests
{
    [Fact]
    public void Only_web_addresses_and_phone_actions_leave_the_shell()
    {
        // Web schemes and the phone actions for mail, calls, texts and maps are handed to other
        // apps.
        foreach (var address in new[] { "https://a.example/", "http://a.example/", "mailto:a@b.example", "tel:+123", "sms:+123", "geo:1,2" })
        {
            Assert.True(NavigationPolicy.IsExternal(new Uri(address)), address);
        }

        // Local files, content, scripts, data, intent, about and blob addresses never leave the
        // shell.
        foreach (var address in new[] { "file:///sdcard/a", "content://a/1", "javascript:alert(1)", "data:text/plain,a", "intent://a#Intent;end", "about:blank", "blob:https://a.example/1" })
        {
            Assert.False(NavigationPolicy.IsExternal(new Uri(address)), address);
        }
    }

    [Fact]
    public void An_app_page_has_the_start_pages_scheme_host_and_port()
    {
        var options = ShellOptions.Create(new ShellApp { Name = "A", Start = new Uri("https://app.example/start") }, GetType().Assembly, "", "1.0", false, null);

        // Host case and the path and query do not matter, but scheme and port must match, and a
        // host name that appears only in the path does not count.
        Assert.True(options.IsAppPage(new Uri("https://APP.example/other?x=1")));
        Assert.False(options.IsAppPage(new Uri("http://app.example/")));
        Assert.False(options.IsAppPage(new Uri("https://app.example:8443/")));
        Assert.False(options.IsAppPage(new Uri("https://evil.example/app.example")));
    }

    [Fact]
    public void A_safe_file_name_stays_in_its_folder()
    {
        // Directory parts are dropped for both separator kinds, and characters that are invalid in
        // names are removed. A name that ends up empty or is "..", or a null name, becomes "file".
        Assert.Equal("passwd", ShellView.SafeFileName("../../etc/passwd"));
        Assert.Equal("b.txt", ShellView.SafeFileName(@"a\..\b.txt"));
        Assert.Equal("report final.pdf", ShellView.SafeFileName("re:port* final?.pdf"));
        Assert.Equal("file", ShellView.SafeFileName(".."));
        Assert.Equal("file", ShellView.SafeFileName(null));
    }

    [Fact]
    public void A_file_input_asks_for_the_share_by_its_marker_and_gets_files_of_its_types()
    {
        var share = IncomingShare.Of("t", null, [new SharedFile { Name = "a.jpg", Mime = "image/jpeg", Source = "content://x/1" }]);

        // A share is asked for only when the accept list holds the marker, and a null list never
        // asks.
        Assert.True(IncomingShare.AsksForShared(["image/*", IncomingShare.SharedFiles]));
        Assert.False(IncomingShare.AsksForShared(["image/*"]));
        Assert.False(IncomingShare.AsksForShared(null));
        Assert.True(share.AskedBy([IncomingShare.SharedFiles]));
        Assert.True(share.AskedBy([IncomingShare.SharedFiles, "image/*"]));
        // An extension matches regardless of case, so ".JPG" accepts a.jpg.
        Assert.True(share.AskedBy([".JPG"]));
        // Combined with the marker, a type the file lacks excludes it: the JPEG does not match
        // application/pdf.
        Assert.False(share.AskedBy([IncomingShare.SharedFiles, "application/pdf"]));
    }

    [Fact]
    public void Only_a_greater_release_is_newer()
    {
        Assert.True(ShellRelease.IsNewer(new ShellRelease { Version = "1.4.1" }, "1.4.0"));
        // "1.4" equals "1.4.0", so it is not newer, and a version that is not numeric or a null
        // release is never newer.
        Assert.False(ShellRelease.IsNewer(new ShellRelease { Version = "1.4" }, "1.4.0"));
        Assert.False(ShellRelease.IsNewer(new ShellRelease { Version = "1.3.9" }, "1.4.0"));
        Assert.False(ShellRelease.IsNewer(new ShellRelease { Version = "latest" }, "1.4.0"));
        Assert.False(ShellRelease.IsNewer(null, "1.4.0"));
    }

    [Fact]
    public void A_colour_is_dark_below_half_luminance()
    {
        Assert.True(ShellTheme.IsDark(Colors.Black));
        // The dark blue is below half luminance and the gold is above it.
        Assert.True(ShellTheme.IsDark(Color.Parse("#1E3A8A")));
        Assert.False(ShellTheme.IsDark(Colors.White));
        Assert.False(ShellTheme.IsDark(Color.Parse("#FFD700")));
    }

    [Fact]
    public void A_share_from_saved_state_or_history_is_a_repeat()
    {
        var share = new Intent(Intent.ActionSend);

        // A fresh launch with no saved state is not a repeat.
        Assert.False(ShareIntent.Repeated(share, null));
        // Any saved-state bundle, even an empty one, marks the intent as seen before, as does the
        // launched-from-history flag.
        Assert.True(ShareIntent.Repeated(share, new Android.OS.Bundle()));
        Assert.True(ShareIntent.Repeated(share.AddFlags(ActivityFlags.LaunchedFromHistory), null));
    }
}
