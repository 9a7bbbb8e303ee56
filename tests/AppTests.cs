/*
 * Drives the shell app on the stubbed device through Launcher and checks what reaches the page or
 * the device's queues: the start page and the start log line, links handed in before and after
 * start, shares carrying other apps' files, and the log file. Every test from the third on calls
 * Fresh first and reads results back through the Phone helpers. Each call into the app goes
 * through Launcher.Run, so it runs on the main thread after work queued earlier. Conditions that
 * come true only later are passed to Eventually rather than asserted at once.
 */
using Android.Content;
using AndroidHost;
using Avalonia.Controls;
using Lordador.NativeShell;
using Lordador.NativeShell.Android;
using static Tests.Phone;

namespace Tests;

/// <summary>Start, links, shares and the log (jobs 1, 2, 3 and 16).</summary>
public class AppTests
{
    [Fact]
    public void The_demo_starts_on_its_start_page_and_logs_the_start()
    {
        var output = RunDemo("");

        Assert.Contains("page: https://app.example.com/\n", output);
        Assert.Contains("start Demo 1.0.0 features=camera,updates", output);
    }

    [Fact]
    public void The_demo_opens_a_link_handed_in_before_start()
    {
        Assert.Contains("page: https://app.example.com/inbox\n", RunDemo("https://app.example.com/inbox"));
    }

    [Fact]
    public void A_view_opens_the_link_handed_in_before_start_and_hands_other_sites_on()
    {
        Fresh();
        var link = new Uri("https://app.example.com/inbox");
        var options = ShellOptions.Create(new ShellApp { Name = "Demo", Start = Start }, GetType().Assembly, "", "1.0.0", false, link);
        // The shell view's content is a NativeWebView, and its Source must be the link given to
        // ShellOptions.Create rather than the start page.
        var web = Launcher.Run(() => (NativeWebView)new ShellView(options, Platform).Content!);
        Assert.Equal(link, Launcher.Run(() => web.Source));

        // Raising the private _navigationStarted event by reflection acts as the page navigating
        // away; a foreign address must be cancelled and handed on as an ACTION_VIEW intent.
        var away = new WebViewNavigationStartingEventArgs { Request = new Uri("https://example.org/away") };
        Launcher.Run(() => Raise(web, "_navigationStarted", away));
        Assert.True(away.Cancel);
        Assert.Equal("https://example.org/away", Latest(Intent.ActionView)!.Data!.ToString());
    }

    [Fact]
    public void Start_shows_a_shell_view_on_the_start_page_and_announces_a_newer_release()
    {
        Fresh();

        Assert.Equal(Start, Started.Page);
        Assert.IsType<ShellView>(Launcher.Run(() => View));
        Assert.Contains("start Demo 1.0.0", Started.Log);
        Eventually(() => Device.Notifications.Any(note => note.Title == new ShellTexts().UpdateAvailableTitle));
    }

    [Fact]
    public void A_link_after_start_opens_app_pages_and_hands_others_on()
    {
        Fresh();
        Launcher.NewIntent(new Intent(Intent.ActionView, Android.Net.Uri.Parse("https://app.example.com/inbox")));
        Eventually(() => Shown == new Uri("https://app.example.com/inbox"));

        Launcher.NewIntent(new Intent(Intent.ActionView, Android.Net.Uri.Parse("https://example.org/elsewhere")));
        // Data that is not an absolute address must be ignored: the next check still finds the
        // example.org link as the latest view intent, and the page is unchanged.
        Launcher.NewIntent(new Intent(Intent.ActionView, Android.Net.Uri.Parse("not an address")));
        Eventually(() => Latest(Intent.ActionView)?.Data?.ToString() == "https://example.org/elsewhere");
        Assert.Equal(new Uri("https://app.example.com/inbox"), Shown);
    }

    [Fact]
    public void A_share_reaches_the_page_with_other_apps_files()
    {
        Fresh();
        var photo = Device.Provide("com.other.gallery", "photo.jpg", 1234, "image/jpeg");
        var note = Device.Provide("com.other.notes", "note.txt", null, null);
        var own = Device.Provide("com.example.demo.files", "own.txt", 1, "text/plain");
        var share = new Intent(Intent.ActionSendMultiple).SetType("text/plain")
            .PutExtra(Intent.ExtraText, "hello").PutExtra(Intent.ExtraSubject, "Greeting");
        // The clip data starts with photo and later adds it again, so the expected list naming
        // photo.jpg once shows that duplicates are dropped.
        share.ClipData = new ClipData("files", ["*/*"], new ClipData.Item(photo));
        // The own-provider file and the file: uri are both left out of the shared files, as the
        // assertion on names shows.
        foreach (var uri in new[] { own, Android.Net.Uri.Parse("file:///sdcard/secret.txt"), photo, note })
        {
            share.ClipData.AddItem(new ClipData.Item(uri));
        }

        Launcher.NewIntent(share);
        Eventually(() => Shown == new Uri("https://app.example.com/?title=Greeting&text=hello"));
        var files = AndroidShellApp.Shared(Start)!.Files;
        Assert.Equal(["photo.jpg", "note.txt"], files.Select(file => file.Name));
        // The note was provided with no size, so -1 stands for unknown; its null type falls back
        // to the share's text/plain.
        Assert.Equal([1234L, -1L], files.Select(file => file.Size));
        Assert.Equal("text/plain", files[1].Mime);

        var asked = new Files();
        Launcher.Run(() => Native.LoadUrl(Start.ToString()));
        // A file input that accepts other types besides the shared files gets an empty pick, yet
        // the call returns true, meaning the shell handled the chooser.
        Assert.True(Launcher.Run(() => Chrome.OnShowFileChooser(Native, asked, new(["image/*", IncomingShare.SharedFiles], Android.Webkit.ChromeFileChooserMode.OpenMultiple, false))));
        Assert.Equal([], asked.Picked!);
        // Asking only for the shared files hands back the two shared uris in their order.
        Launcher.Run(() => Chrome.OnShowFileChooser(Native, asked, new([IncomingShare.SharedFiles], Android.Webkit.ChromeFileChooserMode.OpenMultiple, false)));
        Assert.Equal([photo, note], asked.Picked!);
    }

    [Fact]
    public void A_repeated_share_or_one_to_an_app_without_shares_is_not_taken()
    {
        Fresh();
        // The private static receivesShares flag is switched off by reflection so the second share
        // meets an app that takes none.
        var receives = typeof(AndroidShellApp).GetField("receivesShares", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!;
        // LaunchedFromHistory marks a share replayed from recents, which must not be taken again.
        Launcher.NewIntent(new Intent(Intent.ActionSend).PutExtra(Intent.ExtraText, "again").AddFlags(ActivityFlags.LaunchedFromHistory));
        receives.SetValue(null, false);
        Launcher.NewIntent(new Intent(Intent.ActionSend).PutExtra(Intent.ExtraText, "refused"));
        receives.SetValue(null, true);
        Launcher.NewIntent(new Intent(Intent.ActionSend).PutExtra(Intent.ExtraText, "taken"));

        Eventually(() => AndroidShellApp.Shared(Start)?.Text == "taken");
        // The pause gives any late handling of the earlier intents time to overwrite the text; it
        // must still read taken.
        Thread.Sleep(200);
        Assert.Equal("taken", AndroidShellApp.Shared(Start)?.Text);
    }

    [Fact]
    public void The_log_keeps_timestamped_lines_and_starts_afresh_past_512_KiB()
    {
        Fresh();
        AndroidLog.Write("first");
        Assert.Matches(@"\n\d{4}-\d\d-\d\dT\d\d:\d\d:\d\d\.\d+Z first\n$", Log);

        // Padding the log with 512 KiB pushes it past the limit, so the next write starts a new
        // file holding only that line.
        File.AppendAllText(Path.Combine(Device.Root, "files", "shell.log"), new string('x', 512 * 1024));
        AndroidLog.Write("second");
        Assert.Matches(@"^\S+ second\n$", Log);

        // After AndroidLog.Start, a failure thrown through Launcher.Run must leave exactly one
        // crash line, while the exception still reaches the caller.
        AndroidLog.Start(Launcher.Activity!);
        Assert.ThrowsAny<Exception>(() => Launcher.Run(() => throw new InvalidOperationException("boom")));
        Assert.Single(Log.Split('\n'), line => line.Contains("crash: System.InvalidOperationException: boom"));
    }
}

/// <summary>The page's file input, taking what the shell hands it.</summary>
sealed class Files : Java.Lang.Object, Android.Webkit.IValueCallback
{
    /// <summary>
    /// Starts as a one-item array rather than null, so an empty array after a call shows the
    /// callback ran.
    /// </summary>
    public Java.Lang.Object[]? Picked { get; private set; } = [new Java.Lang.Object()];

    /// <summary>
    /// Null, meaning no files, is stored as an empty array so tests can compare it with [].
    /// </summary>
    public void OnReceiveValue(Java.Lang.Object[]? value) => Picked = value ?? [];
}
