// Stand-in for Avalonia's Android backend (Avalonia.Android): the main activity starts the app's
// Avalonia application once, on the headless platform, with a single-view lifetime whose view is
// hosted in a headless window, as Avalonia hosts it in the activity on Android.
using Android.OS;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless;

namespace Avalonia.Android
{
    public class AvaloniaMainActivity : global::Android.App.Activity
    {
        static bool started;

        protected internal override void OnCreate(Bundle? savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            // Avalonia runs once per process; a second activity finds it running.
            if (started)
            {
                return;
            }

            started = true;
            ((IAvaloniaApplication)global::Android.App.Application.Context).CreateAppBuilder()
                .UseHeadless(new AvaloniaHeadlessPlatformOptions())
                .SetupWithLifetime(new SingleViewLifetime());
        }
    }

    interface IAvaloniaApplication
    {
        AppBuilder CreateAppBuilder();
    }

    /// <summary>The app's application object; names the Avalonia application that the activity starts.</summary>
    public class AvaloniaAndroidApplication<TApp> : global::Android.App.Application, IAvaloniaApplication where TApp : Application, new()
    {
        AppBuilder IAvaloniaApplication.CreateAppBuilder() => AppBuilder.Configure<TApp>();
    }

    sealed class SingleViewLifetime : ISingleViewApplicationLifetime
    {
        Window? host;

        public Control? MainView
        {
            get => host?.Content as Control;
            set
            {
                host ??= new Window();
                host.Content = value;
                host.Show();
            }
        }
    }
}
