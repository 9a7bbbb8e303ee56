/*
 * Drives the demo app's Android platform features end to end on the shared phone: file choosers
 * with camera capture, web permission requests, new windows, downloads, saving, printing, external
 * links, notifications, sharing, back navigation, theming and update checks. Each test calls Fresh
 * and then calls the web chrome client, the download listener or AndroidPlatform. It plays the
 * system's part through Launcher.Answer, Result, Tap, Pause and Resume, then checks what Device
 * recorded. Eventually waits for work the app finishes later. Because every test shares one app, a
 * test that puts the app behind resumes it before it ends.
 */
using Android.Content;
using AndroidHost;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Styling;
using Lordador.NativeShell;
using Lordador.NativeShell.Android;
using static Android.Manifest.Permission;
using static Tests.Phone;
using Chooser = Android.Webkit.WebChromeClient.FileChooserParams;
using Mode = Android.Webkit.ChromeFileChooserMode;
using Request = Android.Webkit.PermissionRequest;

namespace Tests;

/// <summary>The platform's features around the page (jobs 4 to 15).</summary>
public class PlatformTests
{
    /// <summary>
    /// Gives the newest posted notification and throws if none was posted.
    /// </summary>
    static Android.App.Notification Last => Device.Notifications.Last();

    [Fact]
    public void A_chooser_offers_the_camera_for_images_and_drops_the_empty_photo_when_cancelled()
    {
        Fresh();
        var input = new Files();
        Launcher.Run(() => Chrome.OnShowFileChooser(Native, input, new Chooser(["image/*"], Mode.Open, false)));
        // With nothing pre-granted, two permission requests arrive in turn, and the test grants
        // each one.
        Eventually(() => Device.Asked.Any());
        Launcher.Answer(true);
        Eventually(() => Device.Asked.Any());
        Launcher.Answer(true);
        // For an image type the chooser carries exactly one extra intent, an image capture.
        Eventually(() => Latest(Intent.ActionChooser)?.GetParcelableArrayExtra(Intent.ExtraInitialIntents) is [Intent { Action: Android.Provider.MediaStore.ActionImageCapture }]);
        // The photo's address is taken from the capture intent's output extra, so the test can
        // check later whether its row remains.
        var photo = (Android.Net.Uri)((Intent)Latest(Intent.ActionChooser)!.GetParcelableArrayExtra(Intent.ExtraInitialIntents)![0]).GetParcelableExtra(Android.Provider.MediaStore.ExtraOutput)!;

        // On a cancelled result the page gets an empty pick, and the empty photo row that was made
        // for the camera is removed.
        Launcher.Result(ShellActivity.FileChooserRequest, Android.App.Result.Canceled, null);
        Assert.Equal([], input.Picked!);
        Assert.False(Device.Rows.ContainsKey(photo.ToString()));

        // Registers a three-byte PDF from another app's provider for the second pick.
        var picked = Device.Provide("com.other.files", "a.pdf", 3, "application/pdf");
        Launcher.Run(() => Chrome.OnShowFileChooser(Native, input, new Chooser(["application/pdf"], Mode.Open, false)));
        // For a PDF type the chooser has no extra intents, so no camera is offered.
        Eventually(() => Latest(Intent.ActionChooser)?.GetParcelableArrayExtra(Intent.ExtraInitialIntents) is null);
        Launcher.Result(ShellActivity.FileChooserRequest, Android.App.Result.Ok, new Intent().SetData(picked));
        Assert.Equal([picked], input.Picked!);
    }

    [Fact]
    public void A_capture_input_opens_the_camera_and_gets_the_photo()
    {
        Fresh(Camera, WriteExternalStorage);
        var input = new Files();
        // With the capture flag set, the camera intent is started directly instead of a chooser,
        // and no prompt is answered because both permissions were granted in advance.
        Launcher.Run(() => Chrome.OnShowFileChooser(Native, input, new Chooser(["image/*"], Mode.Open, true)));
        Eventually(() => Latest(Android.Provider.MediaStore.ActionImageCapture) is not null);
        var photo = Latest(Android.Provider.MediaStore.ActionImageCapture)!.GetParcelableExtra(Android.Provider.MediaStore.ExtraOutput)!;

        // An OK result with no data still hands the page the photo, and its row is kept.
        Launcher.Result(ShellActivity.FileChooserRequest, Android.App.Result.Ok, null);
        Assert.Equal([photo], input.Picked!);
        Assert.True(Device.Rows.ContainsKey(photo.ToString()!));
    }

    [Fact]
    public void The_camera_is_granted_to_an_app_page_once_the_permission_is_given()
    {
        Fresh();
        var request = new Request(Android.Net.Uri.Parse("https://app.example.com/"), [Request.ResourceVideoCapture]);
        Launcher.Run(() => Chrome.OnPermissionRequest(request));
        // Nothing is granted until the runtime permission is answered.
        Assert.Null(request.Granted);

        Launcher.Answer(true);
        Eventually(() => request.Granted is [Request.ResourceVideoCapture]);
    }

    [Fact]
    public void Capture_is_denied_to_other_sites_missing_features_and_refusals_and_a_cancelled_request_is_forgotten()
    {
        Fresh();
        var elsewhere = new Request(Android.Net.Uri.Parse("https://example.org/"), [Request.ResourceVideoCapture]);
        var microphone = new Request(Android.Net.Uri.Parse("https://app.example.com/"), [Request.ResourceAudioCapture]);
        var refused = new Request(Android.Net.Uri.Parse("https://app.example.com/"), [Request.ResourceVideoCapture]);
        Launcher.Run(() => Chrome.OnPermissionRequest(elsewhere));
        Launcher.Run(() => Chrome.OnPermissionRequest(microphone));
        Launcher.Run(() => Chrome.OnPermissionRequest(refused));
        Launcher.Answer(false);
        // Only the refused request waits for the answer. By then the other two have been denied,
        // one for its other origin and one for asking for the microphone.
        Eventually(() => refused.Denied);
        Assert.True(elsewhere.Denied && microphone.Denied);

        var cancelled = new Request(Android.Net.Uri.Parse("https://app.example.com/"), [Request.ResourceVideoCapture]);
        Launcher.Run(() => Chrome.OnPermissionRequest(cancelled));
        // The request is cancelled before the answer comes, so the later grant must not reach it;
        // the 200 ms sleep gives a late grant time to appear.
        Launcher.Run(() => Chrome.OnPermissionRequestCanceled(cancelled));
        Launcher.Answer(true);
        Thread.Sleep(200);
        Assert.True(cancelled is { Granted: null, Denied: false });
    }

    [Fact]
    public void A_new_window_is_followed_to_its_first_address()
    {
        Fresh();
        Android.Webkit.WebView? window = null;
        // The message callback runs when the shell sends back the transport, and it loads an
        // address into the new window as a page would.
        var message = new Android.OS.Message(new Android.Webkit.WebView.WebViewTransport(), sent =>
        {
            window = ((Android.Webkit.WebView.WebViewTransport)sent.Obj!).WebView!;
            window.LoadUrl("https://app.example.com/window");
        });

        Assert.True(Launcher.Run(() => Chrome.OnCreateWindow(Native, false, true, message)));
        Eventually(() => Shown == new Uri("https://app.example.com/window"));
        // The window is destroyed after the shell takes its first address into the main view, so
        // its Url is null.
        Assert.True(window is { IsDestroyed: true, Url: null });
    }

    [Fact]
    public void A_download_is_saved_under_its_content_disposition_name()
    {
        Fresh(WriteExternalStorage);
        var address = Server.At("/files/42", "report body", disposition: "attachment; filename=\"report.pdf\"");
        var saved = Path.Combine(Device.Root, "Download", "Demo", "report.pdf");
        // The ftp download is ignored, and the last assert checks that ftp.pdf never appears.
        Native.DownloadListener!.OnDownloadStart("ftp://127.0.0.1/files/42", "Agent/1", "attachment; filename=\"ftp.pdf\"", "application/pdf", 11);
        // The length 11 matches "report body". The file is fetched from the local server with the
        // page's user agent and named from the Content-Disposition header.
        Native.DownloadListener!.OnDownloadStart(address.ToString(), "Agent/1", "attachment; filename=\"report.pdf\"", "application/pdf", 11);

        Eventually(() => File.Exists(saved) && File.ReadAllText(saved) == "report body");
        Assert.Equal("Agent/1", Server.UserAgent);
        Assert.False(File.Exists(Path.Combine(Device.Root, "Download", "Demo", "ftp.pdf")));
    }

    [Fact]
    public async Task A_saved_file_gets_a_free_name_and_a_toast_and_refused_storage_writes_nothing()
    {
        Fresh(WriteExternalStorage);
        await Platform.SaveFile("a.pdf", "application/pdf", [1]);
        await Platform.SaveFile("a.pdf", "application/pdf", [2]);

        // The second save finds a.pdf already taken and gets "a (1).pdf", which is also sent to
        // the media scanner and announced by a toast.
        Assert.Equal([2], File.ReadAllBytes(Path.Combine(Device.Root, "Download", "Demo", "a (1).pdf")));
        Assert.Contains(Path.Combine(Device.Root, "Download", "Demo", "a (1).pdf"), Device.Scanned);
        Assert.Equal("Saved to Download/Demo: a (1).pdf", Device.Toasts.Last());

        Fresh();
        // Without the storage grant, the save asks for permission. After a refusal the task
        // completes and no file is written; a null mime type is accepted.
        var refused = Platform.SaveFile("b.pdf", null, [3]);
        Eventually(() => Device.Asked.Any());
        Launcher.Answer(false);
        await refused;
        Assert.False(File.Exists(Path.Combine(Device.Root, "Download", "Demo", "b.pdf")));
    }

    [Fact]
    public async Task The_page_prints_under_the_apps_name()
    {
        Fresh();
        // Reading Native attaches the native web view before printing.
        _ = Native;
        await Launcher.Run(() => Platform.Print(Web));

        Assert.Equal("Demo", Device.PrintJobs.Last());
    }

    [Fact]
    public void Web_addresses_and_phone_actions_open_in_their_app_and_a_missing_app_is_logged()
    {
        Fresh();
        Platform.OpenExternal(new Uri("mailto:someone@example.org"));
        // A file address is not opened, so the latest view intent is still the mailto one.
        Platform.OpenExternal(new Uri("file:///sdcard/secret.txt"));
        Assert.Equal("mailto:someone@example.org", Latest(Intent.ActionView)!.Data!.ToString());

        Device.NoApp = intent => intent.Data?.Scheme == "tel";
        Platform.OpenExternal(new Uri("tel:+123"));
        // The no-app rule is restored before the assert so later tests can start activities again.
        Device.NoApp = _ => false;
        Assert.Contains("openExternal: No Activity found", Log);
    }

    [Fact]
    public void A_notification_shows_only_behind_and_its_tap_opens_its_address()
    {
        Fresh();
        var count = Device.Notifications.Count;
        // While the app is in front, no notification is posted.
        Platform.Notify("In front", "body", null);
        Assert.Equal(count, Device.Notifications.Count);

        Launcher.Pause();
        // Once the app is paused, an empty title falls back to the app's name.
        Platform.Notify("", "News", new Uri("https://app.example.com/news"));
        Assert.True(Last is { Title: "Demo", Text: "News" });
        Launcher.Tap(Last);
        Eventually(() => Shown == new Uri("https://app.example.com/news"));

        // A tap on an address outside the app opens a view intent instead of navigating the shell.
        Platform.Notify("Offer", "Elsewhere", new Uri("https://example.org/offer"));
        Launcher.Tap(Last);
        // Resume returns the app to the front for the tests that follow.
        Launcher.Resume();
        Assert.Equal("https://example.org/offer", Latest(Intent.ActionView)!.Data!.ToString());
    }

    [Fact]
    public void Text_and_a_link_go_to_the_system_chooser_and_nothing_goes_when_empty()
    {
        Fresh();
        Platform.Share("Title", "Look", new Uri("https://app.example.com/item"));
        var send = (Intent)Latest(Intent.ActionChooser)!.GetParcelableExtra(Intent.ExtraIntent)!;
        // The send intent is wrapped in the system chooser, with the text and link joined by one
        // space.
        Assert.Equal(("Title", "Look https://app.example.com/item"), (send.GetStringExtra(Intent.ExtraSubject), send.GetStringExtra(Intent.ExtraText)));

        var count = Device.Started.Count;
        // With no title, blank text and no link, nothing is started.
        Platform.Share(null, " ", null);
        Assert.Equal(count, Device.Started.Count);
    }

    [Fact]
    public void Back_at_the_start_of_the_history_puts_the_app_behind()
    {
        Fresh();
        // Raising BackRequested on the top level acts as the system back button when there is no
        // history to go back to.
        Launcher.Run(() => TopLevel.GetTopLevel(View)!.RaiseEvent(new RoutedEventArgs(TopLevel.BackRequestedEvent)));

        Assert.False(((ShellActivity)Launcher.Activity!).IsInForeground);
        // The activity is brought back so later tests find it in front.
        Launcher.Resume();
    }

    [Fact]
    public void A_theme_colour_paints_the_page_and_bars_and_a_dark_one_picks_the_dark_theme()
    {
        Fresh();
        // The colour #102030 is dark, so the dark theme variant is expected.
        var color = Color.Parse("#102030");
        Launcher.Run(() => Platform.Theme(View, color));

        Assert.Equal(color, Launcher.Run(() => ((ISolidColorBrush)View.Background!).Color));
        Assert.Equal(color, Launcher.Run(() => TopLevel.GetSystemBarColor(View)!.Color));
        Assert.Equal(ThemeVariant.Dark, Launcher.Run(() => Avalonia.Application.Current!.RequestedThemeVariant));
    }

    [Fact]
    public async Task Only_a_newer_release_is_announced_and_only_a_failure_is_logged()
    {
        Fresh();
        // Each check builds fresh options for version 1.4.0 pointing at the server's /latest.json
        // and returns how many notifications it added.
        async Task<int> Check(string body, int status = 200)
        {
            var count = Device.Notifications.Count;
            var release = Server.At("/latest.json", body, status);
            var app = new ShellApp { Name = "Demo", Start = Start, LatestRelease = release, GetTheApp = new Uri("https://example.org/get") };
            await AndroidUpdates.Check(ShellOptions.Create(app, GetType().Assembly, "", "1.4.0", false, null), Platform);
            return Device.Notifications.Count - count;
        }

        Assert.Equal(1, await Check("""{"version": "1.5.0"}"""));
        Launcher.Tap(Last);
        // Tapping the update notification opens the GetTheApp address.
        Assert.Equal("https://example.org/get", Latest(Intent.ActionView)!.Data!.ToString());
        Assert.Equal(0, await Check("""{"version": "1.4.0"}"""));
        // A 404 is treated as no release and logs nothing. This check on the whole log must come
        // before the failing check, because the log keeps every line.
        Assert.Equal(0, await Check("", 404));
        Assert.DoesNotContain("update check:", Log);
        // A body that is not JSON is a failure and is logged under "update check:".
        Assert.Equal(0, await Check("<html>"));
        Assert.Contains("update check:", Log);
    }
}
