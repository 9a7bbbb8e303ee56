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

    public class Notification : Java.Lang.Object
    {
        public string ChannelId { get; private init; } = string.Empty;
        public int SmallIcon { get; private init; }
        public string? Title { get; private init; }
        public string? Text { get; private init; }
        public Style? ContentStyle { get; private init; }
        public PendingIntent? ContentIntent { get; private init; }
        public bool AutoCancel { get; private init; }

        public class Builder : Java.Lang.Object
        {
            readonly string channelId;
            int icon;
            string? title, text;
            Style? style;
            PendingIntent? tap;
            bool autoCancel;

            public Builder(Context context, string channelId) => this.channelId = channelId;

            public Builder SetSmallIcon(int value) => With(() => icon = value);
            public Builder SetContentTitle(string? value) => With(() => title = value);
            public Builder SetContentText(string? value) => With(() => text = value);
            public Builder SetStyle(Style? value) => With(() => style = value);
            public Builder SetContentIntent(PendingIntent? value) => With(() => tap = value);
            public Builder SetAutoCancel(bool value) => With(() => autoCancel = value);

            public Notification Build() => new()
            {
                ChannelId = channelId, SmallIcon = icon, Title = title, Text = text, ContentStyle = style, ContentIntent = tap, AutoCancel = autoCancel
            };

            Builder With(Action change)
            {
                change();
                return this;
            }
        }

        public abstract class Style : Java.Lang.Object;

        public class BigTextStyle : Style
        {
            public string? Text { get; private set; }

            public BigTextStyle BigText(string? text)
            {
                Text = text;
                return this;
            }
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
