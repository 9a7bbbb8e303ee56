// Stand-in for Mono.Android's Android.App: the application and activity that the launcher drives,
// notifications and pending intents. What the system does is kept in Device.
using AndroidHost;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Runtime;

namespace Android.App
{
    public enum Result
    {
        Canceled = 0,
        Ok = -1
    }

    public class Application : Context
    {
        /// <summary>The app's application object, set by the launcher before anything else runs.</summary>
        public static Context Context { get; internal set; } = null!;
    }

    /// <summary>An activity; the launcher calls its lifecycle as the system does.</summary>
    public class Activity : Context
    {
        public Intent? Intent { get; set; }

        protected internal virtual void OnCreate(Bundle? savedInstanceState)
        {
        }

        protected internal virtual void OnNewIntent(Intent? intent)
        {
        }

        protected internal virtual void OnResume()
        {
        }

        protected internal virtual void OnPause()
        {
        }

        protected internal virtual void OnActivityResult(int requestCode, Result resultCode, Intent? data)
        {
        }

        public virtual void OnRequestPermissionsResult(int requestCode, string[] permissions, [GeneratedEnum] Permission[] grantResults)
        {
        }

        public void StartActivityForResult(Intent? intent, int requestCode) => Device.Start(intent);

        /// <summary>Shows the system's prompt; the host answers it through the launcher.</summary>
        public void RequestPermissions(string[] permissions, int requestCode) => Device.Asked.Enqueue((permissions, requestCode));

        /// <summary>True after one refusal; after a second the system stops asking, and says false.</summary>
        public bool ShouldShowRequestPermissionRationale(string permission) => Device.Refusals.GetValueOrDefault(permission) == 1;

        /// <summary>Puts the task behind: the activity is paused.</summary>
        public bool MoveTaskToBack(bool nonRoot)
        {
            OnPause();
            return true;
        }
    }

    public enum NotificationImportance
    {
        Default = 3
    }

    public class NotificationChannel(string id, string? name, NotificationImportance importance) : Java.Lang.Object
    {
        public string Id => id;
        public string? Name => name;
        public NotificationImportance Importance => importance;
    }

    /// <summary>Posts notifications to the tray (Device.Notifications); one on a channel never created is dropped, as from Android 8.</summary>
    public class NotificationManager : Java.Lang.Object
    {
        readonly HashSet<string> channels = [];

        public void CreateNotificationChannel(NotificationChannel channel)
        {
            lock (channels)
            {
                channels.Add(channel.Id);
            }
        }

        public void Notify(int id, Notification? notification)
        {
            lock (channels)
            {
                if (notification is not null && channels.Contains(notification.ChannelId))
                {
                    Device.Notifications.Enqueue(notification);
                }
            }
        }
    }

    /// <summary>A notification keeps its channel, title, text and tap; the icon and style are for the tray's looks.</summary>
    public class Notification(string channelId, string? title, string? text, PendingIntent? tap) : Java.Lang.Object
    {
        public string ChannelId => channelId;
        public string? Title => title;
        public string? Text => text;
        public PendingIntent? ContentIntent => tap;

        public class Builder(Context context, string channelId) : Java.Lang.Object
        {
            string? title, text;
            PendingIntent? tap;

            public Context Context => context;

            public Builder SetSmallIcon(int icon) => this;
            public Builder SetStyle(Style? style) => this;
            public Builder SetAutoCancel(bool autoCancel) => this;
            public Builder SetContentTitle(string? value) => With(() => title = value);
            public Builder SetContentText(string? value) => With(() => text = value);
            public Builder SetContentIntent(PendingIntent? value) => With(() => tap = value);

            public Notification Build() => new(channelId, title, text, tap);

            Builder With(Action change)
            {
                change();
                return this;
            }
        }

        public abstract class Style : Java.Lang.Object;

        public class BigTextStyle : Style
        {
            public BigTextStyle BigText(string? text) => this;
        }
    }

    [Flags]
    public enum PendingIntentFlags
    {
        Immutable = 0x4000000,
        UpdateCurrent = 0x8000000
    }

    /// <summary>An intent the system starts later on the app's behalf (see Launcher.Tap).</summary>
    public class PendingIntent(Intent intent) : Java.Lang.Object
    {
        internal Intent Intent => intent;

        public static PendingIntent? GetActivity(Context? context, int requestCode, Intent intent, PendingIntentFlags flags) => new(intent);
    }
}
