// The start: launches the demo app through the host stand-in (stubs/) with an intent made from the
// arguments (an address opens, other text is shared; none is the launcher's plain start), then
// prints the page the view shows, the activities the app started, and shell.log.
using Android.Content;
using AndroidHost;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Demo;
using Lordador.NativeShell.Android;

var text = string.Join(' ', args);
var intent = args.Length == 0 ? new Intent(Intent.ActionMain)
    : Uri.TryCreate(text, UriKind.Absolute, out _) ? new Intent(Intent.ActionView, Android.Net.Uri.Parse(text))
    : new Intent(Intent.ActionSend).SetType("text/plain").PutExtra(Intent.ExtraText, text);
var folder = Directory.CreateTempSubdirectory("demo-").FullName;
Launcher.Launch<MainApplication, MainActivity>(Path.Combine(AppContext.BaseDirectory, "AndroidManifest.xml"), folder, intent);

// A share is read off the main thread; wait until the view holds it.
if (intent.Action == Intent.ActionSend)
{
    SpinWait.SpinUntil(() => Launcher.Run(() => AndroidShellApp.Shared(DemoApp.Start) is not null), TimeSpan.FromSeconds(5));
}

var page = Launcher.Run(() => ((Avalonia.Application.Current!.ApplicationLifetime as ISingleViewApplicationLifetime)?.MainView as ContentControl)?.Content is NativeWebView web ? web.Source : null);
Console.WriteLine($"page: {page}");

foreach (var started in Device.Started)
{
    Console.WriteLine($"started: {started.Action} {started.Data}");
}

Console.WriteLine("shell.log:");
Console.WriteLine(File.ReadAllText(Path.Combine(folder, "files", "shell.log")));
