/*
 * Connects Avalonia's Android WebView to Android services: a size-capped crash log, saving
 * downloads, printing, external links, notifications, sharing, theming, file and photo choosing,
 * and camera or microphone permissions. Attach installs a chrome client and a download listener
 * that call back into the platform. File choosing keeps one pending callback and possibly one
 * camera target until the activity's result reaches DeliverFiles. Runtime permission prompts wait
 * on a completion source keyed by request code until the activity calls Answered, and the actual
 * permission state is re-read afterwards. Crash output first goes to logcat, then to a file once
 * Start has set its path.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Android.Content;
using Android.OS;
using Android.Runtime;
using static Android.Util.Log;

namespace Lordador.NativeShell.Android;

using Android = global::Android;

/// Keeps Android failures in one small file named "shell.log".
public static class AndroidLog
{
	const string Tag = "NativeShell";
	/// <summary>
	/// 512 KiB, which is 524288 bytes. Once the file is larger, it is deleted before the next
	/// append, so the log starts over rather than being trimmed.
	/// </summary>
	const long MaxLogBytes = 512 * 1024;
	/// <summary>
	/// Serializes the size check, the delete and the append, because the crash handlers and callers
	/// can write from different threads.
	/// </summary>
	static readonly System.Threading.Lock Gate = new();
	/// <summary>
	/// Stays null until Start runs. Until then Write only reaches logcat.
	/// </summary>
	static string? path;

	/// Hooks the process's unhandled failures once.
	public static void Start(Context context)
	{
		// The set path marks Start as done, so a repeat call adds no second pair of handlers.
		if (path != null) {
			return;
		}
		// If FilesDir is null, Path.Combine yields the bare name "shell.log".
		path = Path.Combine(context.FilesDir?.AbsolutePath ?? string.Empty, "shell.log");
		// Both handlers only record the exception. They do not mark it handled.
		AndroidEnvironment.UnhandledExceptionRaiser += (_, e) => Write($"crash: {e.Exception}");
		TaskScheduler.UnobservedTaskException += (_, e) => Write($"unobserved task: {e.Exception}");
	}

	/// Writes one timestamped diagnostic without allowing logging to become the failure.
	public static void Write(string message)
	{
		// Logcat is written first, so a message survives even when the file cannot be written.
		Android.Util.Log.Warn(Tag, message);
		if (string.IsNullOrEmpty(path)) {
			return;
		}
		using var lockScope = Gate.EnterScope();
		// Only IOException and UnauthorizedAccessException are swallowed here. Any other exception
		// reaches the caller.
		try {
			if (File.Exists(path) && new FileInfo(path).Length > MaxLogBytes) {
				File.Delete(path);
			}
			// The "O" format gives a round-trip ISO 8601 UTC stamp, and each message gets its own
			// line.
			File.AppendAllText(path, $"{DateTime.UtcNow:O} {message}{System.Environment.NewLine}");
		} catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) {
		}
	}
}

/// Platform features for the native Android shell.
public partial class AndroidPlatform : IShellPlatform
{
	public AndroidPlatform(ShellOptions options) => this.options = options;

	readonly ShellOptions options;

	/// The most recently created platform.
	public static AndroidPlatform? Instance { get; private set; }

	/// Builds the features and remembers them as the current instance.
	public static AndroidPlatform Create(ShellOptions options)
	{
		var platform = new AndroidPlatform(options);
		// Each Create replaces Instance, so the platform created last is the one reachable
		// statically.
		Instance = platform;
		return platform;
	}

	/// <summary>
	/// Prefers the live activity and falls back to the application context. Calls that start
	/// activities therefore add NewTask when no activity may be present.
	/// </summary>
	static Context Context => ShellActivity.Current ?? Android.App.Application.Context!;
	ShellTexts Texts => options.Texts;
	public bool CanShare => true;
	const string Channel = "shell";
	/// <summary>
	/// The first Allowed call increments this before use, so real request codes start at 4201.
	/// </summary>
	const int FirstPermissionRequest = 4200;
	/// <summary>
	/// Reuses the activity's file chooser request code for camera and chooser launches.
	/// </summary>
	const int PickFiles = ShellActivity.FileChooserRequest;
	/// <summary>
	/// Maps each permission request code to the completion source that Allowed is awaiting.
	/// Answered removes the entry.
	/// </summary>
	readonly System.Collections.Concurrent.ConcurrentDictionary<int, TaskCompletionSource> Requests = new();
	int nextRequest = FirstPermissionRequest;
	/// <summary>
	/// Limits the notification prompt to one attempt for this platform instance.
	/// </summary>
	bool askedNotifications;

	/// Saves bytes into the app's folder under Downloads and tells where it went.
	public async Task SaveFile(string fileName, string? mimeType, byte[] content, CancellationToken ct = default)
	{
		var context = Context;
		// A blank or null MIME type falls back to application/octet-stream.
		var type = string.IsNullOrWhiteSpace(mimeType) ? "application/octet-stream" : mimeType;
		// From API 29 the file goes through MediaStore under Downloads/<DownloadsName> and needs
		// no storage permission. Older versions write the file directly after asking for
		// WriteExternalStorage.
		if (OperatingSystem.IsAndroidVersionAtLeast(29)) {
			var values = new ContentValues();
			values.Put("_display_name", fileName);
			values.Put("mime_type", type);
			values.Put("relative_path", Android.OS.Environment.DirectoryDownloads + "/" + options.App.DownloadsName);
			// A null row from Insert, or a missing ContentResolver, turns into an IOException for
			// the caller.
			var target = context.ContentResolver?.Insert(Android.Provider.MediaStore.Downloads.ExternalContentUri!, values)
				?? throw new IOException("The download could not be created");
			await using var stream = context.ContentResolver!.OpenOutputStream(target)
				?? throw new IOException("The download could not be opened");
			await stream.WriteAsync(content, ct);
		} else {
			// A refused storage permission ends the save silently, with no file and no toast.
			if (!await Allowed([Android.Manifest.Permission.WriteExternalStorage], Texts.StorageBlocked)) { return; }
			var folder = Path.Combine(LegacyDownloads(), options.App.DownloadsName);
			Directory.CreateDirectory(folder);
			var path = FreePath(folder, fileName);
			// Keeps the possibly numbered name, so the toast reports the file that was actually
			// written.
			fileName = Path.GetFileName(path);
			await File.WriteAllBytesAsync(path, content, ct);
			// Asks the media scanner to index the new file so it appears in download and file
			// apps.
			Android.Media.MediaScannerConnection.ScanFile(context, [path], [type], null);
		}
		Android.Widget.Toast.MakeText(context, Texts.Saved($"{Android.OS.Environment.DirectoryDownloads}/{options.App.DownloadsName}: {fileName}"), Android.Widget.ToastLength.Long)?.Show();
	}

	static string LegacyDownloads() =>
		Android.OS.Environment.GetExternalStoragePublicDirectory(Android.OS.Environment.DirectoryDownloads)?.AbsolutePath
		?? throw new IOException("The Downloads folder is not available");

	/// <summary>
	/// Returns the first free path in the folder. If "report.pdf" exists it tries "report (1).pdf",
	/// then "report (2).pdf", and so on until no file has the name.
	/// </summary>
	static string FreePath(string folder, string fileName)
	{
		var path = Path.Combine(folder, fileName);
		var name = Path.GetFileNameWithoutExtension(fileName);
		var extension = Path.GetExtension(fileName);
		for (var n = 1; File.Exists(path); n++) {
			path = Path.Combine(folder, $"{name} ({n}){extension}");
		}
		return path;
	}

	/// Prints the current page with the system printing panel.
	public Task Print(Avalonia.Controls.NativeWebView view, CancellationToken ct = default)
	{
		// Needs both the WebView found by Attach and a live activity. Otherwise it does nothing.
		// The returned task completes at once, while the print job continues in the system panel.
		if (native == null || ShellActivity.Current == null) {
			return Task.CompletedTask;
		}
		var printer = (Android.Print.PrintManager?)ShellActivity.Current.GetSystemService("print");
		printer?.Print(options.App.Name, native.CreatePrintDocumentAdapter(options.App.Name)!, null);
		return Task.CompletedTask;
	}

	/// Puts a web address or phone system action in its app, while app pages stay in the shell.
	public void OpenExternal(Uri target)
	{
		// Addresses that NavigationPolicy does not class as external are ignored here.
		if (!NavigationPolicy.IsExternal(target)) {
			return;
		}
		try {
			var intent = new Intent(Intent.ActionView, Android.Net.Uri.Parse(target.AbsoluteUri));
			// NewTask lets the view intent start even when Context is the application context
			// rather than an activity.
			intent.AddFlags(ActivityFlags.NewTask);
			Context.StartActivity(intent);
		} catch (ActivityNotFoundException notFound) {
			// When no installed app can handle the address, the failure is only logged.
			Report("openExternal: " + notFound.Message);
		}
	}

	/// Asks for notification permission while the shell is in front, otherwise puts the notification in the tray.
	public void Notify(string title, string body, Uri? open)
	{
		var shell = ShellActivity.Current;
		// In the foreground this only requests the permission and posts nothing. In the background
		// the notification goes to the tray. The permission task is not awaited.
		if (shell != null && shell.IsInForeground) {
			AskNotifications();
		} else {
			Announce(title, body, open);
		}
	}

	/// Puts a recorded notification in the tray and opens <paramref name="open"/> when tapped.
	public async void Announce(string title, string body, Uri? open)
	{
		// In the background AskNotifications can only succeed when the permission is already held,
		// because it never prompts there.
		if (!await AskNotifications()) {
			return;
		}
		var context = Context;
		var manager = (Android.App.NotificationManager?)context.GetSystemService("notification");
		if (manager == null) {
			return;
		}
		// Creating a channel that already exists with this ID is allowed on every call, so the
		// channel is ensured before each notification.
		manager.CreateNotificationChannel(new Android.App.NotificationChannel(Channel, Texts.ChannelName, Android.App.NotificationImportance.Default));
		var note = new Android.App.Notification.Builder(context, Channel)
			.SetSmallIcon(SmallIcon(context))
			.SetContentTitle(string.IsNullOrWhiteSpace(title) ? options.App.Name : title)
			.SetContentText(body ?? string.Empty)
			.SetStyle(new Android.App.Notification.BigTextStyle().BigText(body ?? string.Empty))
			.SetContentIntent(Tap(context, open))
			.SetAutoCancel(true)
			.Build();
		// TickCount serves as the notification ID, so successive notifications normally get
		// separate IDs instead of replacing one another.
		manager.Notify(System.Environment.TickCount, note);
	}

	Android.App.PendingIntent Tap(Context context, Uri? open)
	{
		// A null open target falls back to options.Start, both for the intent data and for the
		// app-page test.
		var data = Android.Net.Uri.Parse((open ?? options.Start).AbsoluteUri);
		// App pages reuse the package's launch intent so the shell activity receives the address.
		// Other addresses get a bare view intent that the system resolves to another app.
		var intent = options.IsAppPage(open ?? options.Start)
			? (context.PackageManager?.GetLaunchIntentForPackage(context.PackageName ?? string.Empty) ?? new Intent())
			: new Intent();
		intent.SetAction(Android.Content.Intent.ActionView);
		intent.SetData(data);
		// ClearTop and SingleTop let an existing shell activity receive the intent instead of
		// stacking a new one.
		intent.AddFlags(ActivityFlags.NewTask | ActivityFlags.ClearTop | ActivityFlags.SingleTop);
		// The TickCount request code keeps pending intents from different notifications apart.
		// Immutable is required for apps targeting API 31 or later.
		return Android.App.PendingIntent.GetActivity(context, System.Environment.TickCount, intent,
			Android.App.PendingIntentFlags.UpdateCurrent | Android.App.PendingIntentFlags.Immutable)!;
	}

	static int SmallIcon(Context context)
	{
		// Tries the candidates in order and returns the first one that exists. GetIdentifier
		// returns 0 for a name it cannot find.
		foreach (var (name, kind) in new[] { ("ic_launcher_foreground", "mipmap"), ("ic_launcher_foreground", "drawable"), ("ic_notification", "drawable") }) {
			var id = context.Resources?.GetIdentifier(name, kind, context.PackageName) ?? 0;
			if (id != 0) {
				return id;
			}
		}
		// Falls back to the app's icon, then to the system default app icon.
		return context.ApplicationInfo?.Icon ?? Android.Resource.Drawable.SymDefAppIcon;
	}

	async Task<bool> AskNotifications(CancellationToken ct = default)
	{
		// Below API 33 there is no runtime notification permission, so posting is allowed as is.
		if (!OperatingSystem.IsAndroidVersionAtLeast(33)
			|| Context.CheckSelfPermission(Android.Manifest.Permission.PostNotifications) == Android.Content.PM.Permission.Granted) {
			return true;
		}
		// Prompts at most once, and only while a shell activity is in the foreground. Later calls
		// report false until the permission is granted some other way.
		if (askedNotifications || ShellActivity.Current is not { IsInForeground: true }) {
			return false;
		}
		askedNotifications = true;
		return await Allowed(new[] { Android.Manifest.Permission.PostNotifications }, null, ct);
	}

	/// Hands text and a link to the system sharing chooser.
	public void Share(string? title, string? text, Uri? link)
	{
		// Joins the non-blank text and link address with one space. The text "Look" plus a link
		// gives "Look", a space, then the link's address.
		var part = string.Join(" ", new[] { text, link?.AbsoluteUri }.Where(part => !string.IsNullOrWhiteSpace(part)));
		if (string.IsNullOrWhiteSpace(part) && string.IsNullOrWhiteSpace(title)) {
			return;
		}
		var send = new Intent(Intent.ActionSend);
		send.SetType("text/plain");
		if (!string.IsNullOrWhiteSpace(title)) {
			send.PutExtra(Android.Content.Intent.ExtraSubject, title);
		}
		// With no text and no link, the title also becomes the shared text.
		send.PutExtra(Android.Content.Intent.ExtraText, string.IsNullOrWhiteSpace(part) ? title : part);
		var chooser = Android.Content.Intent.CreateChooser(send, Texts.Share);
		// Without an activity the chooser starts from the application context, which requires
		// NewTask.
		if (ShellActivity.Current == null && chooser != null) {
			chooser.AddFlags(ActivityFlags.NewTask);
		}
		try {
			Context.StartActivity(chooser);
		} catch (ActivityNotFoundException notFound) {
			Report("share: " + notFound.Message);
		}
	}

	/// Puts the activity's task in the background so the launcher returns to the app.
	public void Leave() => ShellActivity.Current?.MoveTaskToBack(true);

	static string FileNameFor(Uri target, string? contentDisposition, string? mimeType)
	{
		// Prefers the RFC 5987 filename* over the plain filename, and strips the surrounding
		// quotes. A missing or unparsable header skips this step.
		var name = System.Net.Http.Headers.ContentDispositionHeaderValue.TryParse(contentDisposition, out var disposition)
			? (disposition.FileNameStar ?? disposition.FileName)?.Trim('"')
			: null;
		if (string.IsNullOrWhiteSpace(name)) {
			// Next tries the last path segment, unescaped, so the path "/files/a%20b.pdf" yields
			// "a b.pdf". A path ending in a slash gives an empty name.
			name = Path.GetFileName(Uri.UnescapeDataString(target.AbsolutePath));
		}
		if (string.IsNullOrWhiteSpace(name)) {
			name = Android.Webkit.URLUtil.GuessFileName(target.AbsoluteUri, contentDisposition, mimeType);
		}
		// Whichever source produced the name, it is passed through ShellView.SafeFileName before
		// use.
		return ShellView.SafeFileName(name);
	}

	/// Writes one diagnostic line to the process log.
	public void Report(string message) => AndroidLog.Write(message);

	/// Paints the page and the system bars in the given colour and matches the light or dark theme.
	public void Theme(Avalonia.Controls.Control view, Avalonia.Media.Color color)
	{
		var brush = new Avalonia.Media.SolidColorBrush(color);
		// Only templated controls have a Background to paint. The system bar colour and theme are
		// set for any control.
		if (view is Avalonia.Controls.Primitives.TemplatedControl page) {
			page.Background = brush;
		}
		Avalonia.Controls.TopLevel.SetSystemBarColor(view, brush);
		if (Avalonia.Application.Current is { } app) {
			// The theme follows the colour: dark for colours that ShellTheme.IsDark accepts, light
			// otherwise.
			app.RequestedThemeVariant = ShellTheme.IsDark(color)
				? Avalonia.Styling.ThemeVariant.Dark
				: Avalonia.Styling.ThemeVariant.Light;
		}
	}

	/// Finds native windows, camera prompts, and downloads inside Avalonia's Android WebView.
	public void Attach(Avalonia.Platform.IPlatformHandle? webView, Action<Uri?>? follow)
	{
		if (webView is null) {
			return;
		}
		// The handle may already be a managed WebView. Otherwise the JNI handle is wrapped with
		// DoNotTransfer, so the wrapper does not take over the Java reference.
		native = webView as Android.Webkit.WebView
			?? Java.Lang.Object.GetObject<Android.Webkit.WebView>(webView.Handle, JniHandleOwnership.DoNotTransfer);
		if (native == null) {
			return;
		}
		// Multiple-window support makes the WebView call OnCreateWindow. With automatic window
		// opening off, scripts need a user gesture to open one.
		native.Settings.SetSupportMultipleWindows(true);
		native.Settings.JavaScriptCanOpenWindowsAutomatically = false;
		native.Settings.MediaPlaybackRequiresUserGesture = false;
		native.SetWebChromeClient(new ShellChromeClient(this, follow));
		native.SetDownloadListener(new ShellDownloadListener(this));
	}

	/// <summary>
	/// Set by Attach and used for printing. It stays null until a WebView is found.
	/// </summary>
	Android.Webkit.WebView? native;
	/// <summary>
	/// The single outstanding chooser callback. DeliverFiles clears it after answering.
	/// </summary>
	Android.Webkit.IValueCallback? pendingFiles;
	/// <summary>
	/// The MediaStore row reserved for a camera photo. DeliverFiles deletes it when no photo was
	/// taken into it.
	/// </summary>
	Android.Net.Uri? captureTarget;
	/// <summary>
	/// The web capture request waiting on a permission prompt. ForgetCapture clears it when the
	/// page cancels.
	/// </summary>
	Android.Webkit.PermissionRequest? pendingCapture;

	/// Opens Android's photo/file chooser and resolves the WebView's callback once.
	public bool ChooseFiles(Android.Webkit.IValueCallback? callback, Android.Webkit.WebChromeClient.FileChooserParams? parameters)
	{
		// Passes no page, so a request for shared files finds no owner and receives nothing.
		return ChooseFiles(null, callback, parameters);
	}

	public bool ChooseFiles(string? page, Android.Webkit.IValueCallback? callback, Android.Webkit.WebChromeClient.FileChooserParams? parameters)
	{
		// A request for shared files is answered from the page's incoming share and never opens
		// Android's chooser. At most ten files are returned for multiple selection, one otherwise,
		// and an empty result returns null.
		if (IncomingShare.AsksForShared(parameters?.GetAcceptTypes())) {
			var current = Uri.TryCreate(page, UriKind.Absolute, out var owner) ? AndroidShellApp.Shared(owner) : null;
			var files = current != null && current.AskedBy(parameters!.GetAcceptTypes()) ? current.Files : [];
			var uris = files.Select(file => Android.Net.Uri.Parse(file.Source))
				.Take(parameters!.Mode == Android.Webkit.ChromeFileChooserMode.OpenMultiple ? 10 : 1).ToArray();
			callback?.OnReceiveValue(uris.Length == 0 ? null : uris);
			return true;
		}
		// Returning false without an activity tells the WebView the chooser was not handled.
		if (ShellActivity.Current == null) {
			return false;
		}
		// An earlier unanswered callback is cancelled with null before being replaced, so it is
		// not left waiting forever.
		pendingFiles?.OnReceiveValue(null);
		pendingFiles = callback;
		// Not awaited. The method reports the request handled at once, and the answer arrives
		// later through DeliverFiles.
		OpenChooser(parameters!);
		return true;
	}

	async Task OpenChooser(Android.Webkit.WebChromeClient.FileChooserParams parameters, CancellationToken ct = default)
	{
		var activity = ShellActivity.Current!;
		var picker = parameters.CreateIntent();
		var camera = AcceptsImages(parameters) ? await CaptureIntent(ct) : null;
		try {
			// When the page requests capture, the camera opens directly and the chooser is
			// skipped.
			if (camera != null && parameters.IsCaptureEnabled) {
				activity.StartActivityForResult(camera, PickFiles);
				return;
			}
			var chooser = Android.Content.Intent.CreateChooser(picker, Texts.ChooseFile);
			if (camera != null && chooser != null) {
				// Otherwise the camera is offered as an extra entry beside the regular picker.
				chooser.PutExtra(Android.Content.Intent.ExtraInitialIntents, new Android.OS.IParcelable[] { camera });
			}
			activity.StartActivityForResult(chooser, PickFiles);
		} catch (ActivityNotFoundException notFound) {
			Report("file chooser: " + notFound.Message);
			// A failed launch answers the callback as cancelled and deletes any reserved photo
			// row.
			DeliverFiles(Android.App.Result.Canceled, null);
		}
	}

	static bool AcceptsImages(Android.Webkit.WebChromeClient.FileChooserParams parameters)
	{
		// Blank entries are dropped. No remaining types counts as accepting images, and extensions
		// are compared in lower case, so ".PNG" matches.
		var types = (parameters.GetAcceptTypes() ?? []).Where(type => !string.IsNullOrWhiteSpace(type)).ToArray();
		return types.Length == 0 || types.Any(type => type == "*/*" || type == "image/*" || type.StartsWith("image/", StringComparison.OrdinalIgnoreCase)
			|| type.ToLowerInvariant() is ".jpg" or ".jpeg" or ".png" or ".heic" or ".webp");
	}

	async Task<Android.Content.Intent?> CaptureIntent(CancellationToken ct = default)
	{
		var context = Context;
		// Devices without any camera get no camera option.
		if (context.PackageManager?.HasSystemFeature(Android.Content.PM.PackageManager.FeatureCameraAny) != true) {
			return null;
		}
		// The camera permission is requested only when the Camera feature is enabled. Without that
		// feature the intent is built with no permission check.
		if (options.Has(ShellFeatures.Camera) && !await Allowed(new[] { Android.Manifest.Permission.Camera }, Texts.CameraBlocked, ct)) {
			return null;
		}
		if (!OperatingSystem.IsAndroidVersionAtLeast(29) && !await Allowed(new[] { Android.Manifest.Permission.WriteExternalStorage }, Texts.StorageBlocked)) {
			return null;
		}
		var values = new ContentValues();
		// The display name carries the local time to the second, in the pattern
		// IMG_yyyyMMdd_HHmmss.jpg.
		values.Put("_display_name", $"IMG_{DateTime.Now:yyyyMMdd_HHmmss}.jpg");
		values.Put("mime_type", "image/jpeg");
		if (OperatingSystem.IsAndroidVersionAtLeast(29)) {
			values.Put("relative_path", Android.OS.Environment.DirectoryPictures + "/" + options.App.DownloadsName);
		}
		// The row is reserved before the camera starts, and the camera app writes the photo into
		// it through ExtraOutput.
		captureTarget = context.ContentResolver?.Insert(Android.Provider.MediaStore.Images.Media.ExternalContentUri!, values);
		if (captureTarget == null) {
			return null;
		}
		var intent = new Android.Content.Intent(Android.Provider.MediaStore.ActionImageCapture);
		intent.PutExtra(Android.Provider.MediaStore.ExtraOutput, captureTarget);
		// Grants the camera app read and write access to the reserved row.
		intent.AddFlags(ActivityFlags.GrantReadUriPermission | ActivityFlags.GrantWriteUriPermission);
		return intent;
	}

	public void DeliverFiles(Android.App.Result resultCode, Android.Content.Intent? data)
	{
		// Takes and clears the shared state first, so a second delivery finds nothing to answer.
		var callback = pendingFiles;
		var target = captureTarget;
		pendingFiles = null;
		captureTarget = null;
		// Ok with Data or ClipData means files were picked. Ok without them, but with a reserved
		// row, means the camera wrote the photo. Any other case counts as cancelled.
		var selected = resultCode == Android.App.Result.Ok && (data?.Data != null || data?.ClipData != null);
		var captured = resultCode == Android.App.Result.Ok && !selected && target != null;
		// A reserved row that received no photo is deleted.
		if (target != null && !captured) {
			Context.ContentResolver?.Delete(target, null, null);
		}
		if (captured) {
			callback?.OnReceiveValue(new[] { target! });
			return;
		}
		// ParseResult turns the picker's data into URIs, or null when cancelled.
		callback?.OnReceiveValue(Android.Webkit.WebChromeClient.FileChooserParams.ParseResult((int)resultCode, data));
	}

	/// Lets a shell page use the microphone or camera only when the platform allows the capability.
	public async void AskCapture(Android.Webkit.PermissionRequest request)
	{
		// Duplicate resources are removed, so repeats do not break the comparison of counts below.
		var resources = (request.GetResources() ?? []).Distinct().ToArray();
		var wanted = resources.Where(resource => resource == Android.Webkit.PermissionRequest.ResourceVideoCapture && options.Has(ShellFeatures.Camera)
			|| resource == Android.Webkit.PermissionRequest.ResourceAudioCapture && options.Has(ShellFeatures.Microphone)).ToArray();
		// Grants all or nothing. If the page asks for camera and microphone but only Camera is
		// enabled, 1 differs from 2 and the request is denied. Origins that cannot be parsed, or
		// are not app pages, are denied too.
		if (wanted.Length == 0 || wanted.Length != resources.Length
			|| !Uri.TryCreate(request.Origin?.ToString(), UriKind.Absolute, out var origin) || !options.IsAppPage(origin)) {
			request.Deny();
			return;
		}
		pendingCapture = request;
		var permissions = wanted.Select(resource => resource == Android.Webkit.PermissionRequest.ResourceVideoCapture
			? Android.Manifest.Permission.Camera : Android.Manifest.Permission.RecordAudio).ToArray();
		var blocked = wanted.Contains(Android.Webkit.PermissionRequest.ResourceVideoCapture) ? Texts.CameraBlocked : Texts.MicrophoneBlocked;
		var allowed = await Allowed(permissions, blocked);
		// If the page cancelled this request, or a newer one replaced it while the prompt was
		// open, the request is neither granted nor denied.
		if (pendingCapture != request) {
			return;
		}
		pendingCapture = null;
		if (allowed) {
			request.Grant(wanted);
		} else {
			request.Deny();
		}
	}

	public void ForgetCapture(Android.Webkit.PermissionRequest request)
	{
		// Compares with Equals rather than by reference, since the cancel callback may hand over a
		// different wrapper for the same request.
		if (pendingCapture != null && pendingCapture.Equals(request)) {
			pendingCapture = null;
		}
	}

	async Task<bool> Allowed(string[] permissions, string? blocked, CancellationToken ct = default)
	{
		// Only permissions not yet granted are requested. All granted returns true with no prompt.
		var missing = permissions.Where(permission => Context.CheckSelfPermission(permission) != Android.Content.PM.Permission.Granted).ToArray();
		if (missing.Length == 0) {
			return true;
		}
		if (ShellActivity.Current is not { } activity) {
			return false;
		}
		var request = Interlocked.Increment(ref nextRequest);
		// Running continuations asynchronously keeps Answered's TrySetResult from running the rest
		// of this method inline.
		var answer = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
		Requests[request] = answer;
		activity.RequestPermissions(missing, request);
		// Cancellation throws here and leaves the entry in Requests.
		await answer.Task.WaitAsync(ct);
		// The completion carries no result, so the permissions are checked again after the prompt.
		var stillMissing = permissions.Where(permission => Context.CheckSelfPermission(permission) != Android.Content.PM.Permission.Granted).ToArray();
		if (stillMissing.Length == 0) {
			return true;
		}
		// The toast appears only when a blocked text is given and Android reports no rationale for
		// at least one permission that is still missing.
		if (blocked is not null && stillMissing.Any(permission => !activity.ShouldShowRequestPermissionRationale(permission))) {
			Android.Widget.Toast.MakeText(Context, blocked, Android.Widget.ToastLength.Long)?.Show();
		}
		return false;
	}

	/// Completes the answer the activity delivered to Android's permission callback.
	public void Answered(int requestCode)
	{
		// Unknown codes are ignored. TryRemove ensures a repeated answer completes the source only
		// once.
		if (Requests.TryRemove(requestCode, out var answer)) {
			answer.TrySetResult();
		}
	}
}

/// Routes file choosers, capture permissions and new windows of the WebView to the platform.
public class ShellChromeClient : Android.Webkit.WebChromeClient
{
	AndroidPlatform platform;
	Action<Uri?>? follow;

	public ShellChromeClient(AndroidPlatform platform, Action<Uri?>? follow)
	{
		this.platform = platform;
		this.follow = follow;
	}

	public override bool OnShowFileChooser(Android.Webkit.WebView? webView, Android.Webkit.IValueCallback? filePathCallback, Android.Webkit.WebChromeClient.FileChooserParams? fileChooserParams)
	{
		// Passes the current page address, so shared files can be matched to the page that owns
		// them.
		return platform.ChooseFiles(webView?.Url, filePathCallback, fileChooserParams);
	}

	public override void OnPermissionRequest(Android.Webkit.PermissionRequest? request)
	{
		if (request != null) {
			// AskCapture returns at its first await, and the WebView's request is granted or
			// denied later.
			platform.AskCapture(request);
		}
	}

	public override void OnPermissionRequestCanceled(Android.Webkit.PermissionRequest? request)
	{
		if (request != null) {
			platform.ForgetCapture(request);
		}
	}

	/// Attaches a new web window before any navigation starts, so a window.open result is not lost.
	public override bool OnCreateWindow(Android.Webkit.WebView? view, bool isDialog, bool isUserGesture, Android.OS.Message? resultMsg)
	{
		// Without a context or a WebViewTransport in the message, the window is refused.
		if (view?.Context == null || resultMsg?.Obj is not Android.Webkit.WebView.WebViewTransport transport) {
			return false;
		}
		// The new window has no page yet. Sending the message lets the WebView load the requested
		// address into it, where WindowCatcher intercepts it.
		var window = new Android.Webkit.WebView(view.Context);
		window.SetWebViewClient(new WindowCatcher(follow));
		transport.WebView = window;
		resultMsg.SendToTarget();
		return true;
	}
}

/// Routes a newly opened WebView by its target address without stranding a background page.
public class WindowCatcher : Android.Webkit.WebViewClient
{
	Action<Uri?>? follow;

	public WindowCatcher(Action<Uri?>? follow) => this.follow = follow;

	/// <summary>
	/// The window's first navigation passes the target to follow, destroys the window, and cancels
	/// the load by returning true, so no hidden page stays behind.
	/// </summary>
	public override bool ShouldOverrideUrlLoading(Android.Webkit.WebView? view, Android.Webkit.IWebResourceRequest? request)
	{
		if (Uri.TryCreate(request?.Url?.ToString(), UriKind.Absolute, out var target)) {
			follow?.Invoke(target);
		}
		view?.Destroy();
		return true;
	}
}

/// Receives Android's native download request for a page in the shell.
public class ShellDownloadListener : Java.Lang.Object, Android.Webkit.IDownloadListener
{
	AndroidPlatform platform;

	public ShellDownloadListener(AndroidPlatform platform) => this.platform = platform;

	public void OnDownloadStart(string? url, string? userAgent, string? contentDisposition, string? mimetype, long contentLength)
	{
		// Only http and https downloads reach the platform. Addresses that cannot be parsed, and
		// other schemes, are dropped.
		if (Uri.TryCreate(url, UriKind.Absolute, out var target) && target.Scheme is "https" or "http") {
			platform.Download(target, userAgent, contentDisposition, mimetype);
		}
	}
}
