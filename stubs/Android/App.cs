// Stand-in for Android.App and Android.Content: contexts, activities, services, intents, pending
// intents, notifications and the download manager. Device events print as they happen.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using Android.OS;
using Android.Views;

namespace Android.Content
{
    public class Context : Java.Lang.Object
    {
        public const string NotificationService = "notification";
        public const string PrintService = "print";
        public const string DownloadService = "download";
        public const string InputMethodService = "input_method";

        public virtual string PackageName => Android.App.Device.PackageName;

        public string ApplicationLabel => Android.App.Device.Label;

        public Android.Content.Res.Resources Resources { get; } = new Android.Content.Res.Resources();

        public virtual Java.Lang.Object GetSystemService(string name)
        {
            switch (name)
            {
                case NotificationService: return Android.App.NotificationManager.Instance;
                case PrintService: return new Android.Print.PrintManager();
                case DownloadService: return new Android.App.DownloadManager();
                case InputMethodService: return Android.Views.InputMethods.InputMethodManager.Instance;
                default: return null;
            }
        }
    }

    [Flags]
    public enum ActivityFlags
    {
        SingleTop = 0x20000000
    }

    public class Intent : Java.Lang.Object
    {
        readonly Dictionary<string, string> extras = new Dictionary<string, string>();

        public Intent(Context context, Type type)
        {
            Type = type;
        }

        public Type Type { get; }
        public ActivityFlags Flags { get; private set; }

        public Intent AddFlags(ActivityFlags flags)
        {
            Flags |= flags;
            return this;
        }

        public Intent PutExtra(string name, string value)
        {
            extras[name] = value;
            return this;
        }

        public bool HasExtra(string name) => extras.ContainsKey(name);
    }
}

namespace Android.Content.Res
{
    public class Resources
    {
        public Android.Util.DisplayMetrics DisplayMetrics { get; } = new Android.Util.DisplayMetrics();
    }
}

namespace Android.Util
{
    public class DisplayMetrics
    {
        public float Density => Android.App.Device.Density;
        public int WidthPixels => Android.App.Device.WidthPixels;
        public int HeightPixels => Android.App.Device.HeightPixels;
    }
}

namespace Android.App
{
    using Android.Content;

    /// <summary>The phone itself: its screen and the app installed on it.</summary>
    public static class Device
    {
        public const float Density = 2;
        public const int WidthPixels = 720;
        public const int HeightPixels = 1200;
        public static string PackageName { get; set; } = "app";
        public static string Label { get; set; } = "App";

        /// <summary>Where the app's activity is started; set by the phone.</summary>
        public static Action<Intent> StartActivity { get; set; }

        public static void Event(string text) => Console.WriteLine(text);

        /// <summary>
        /// The phone's network: host names resolve by the same rules that Chromium is given
        /// (PHONE_HOST_RESOLVER_RULES, "MAP host:port ip:port"); the shop's own certificate is accepted.
        /// </summary>
        public static HttpMessageHandler CreateHttpHandler() => new SocketsHttpHandler
        {
            SslOptions = { RemoteCertificateValidationCallback = (s, c, ch, e) => true },
            ConnectCallback = async (context, token) =>
            {
                var host = context.DnsEndPoint.Host;
                var port = context.DnsEndPoint.Port;
                var rules = System.Environment.GetEnvironmentVariable("PHONE_HOST_RESOLVER_RULES") ?? string.Empty;
                foreach (var rule in rules.Split(',').Select(r => r.Trim().Split(' ')).Where(r => r.Length == 3 && r[0] == "MAP"))
                {
                    if (rule[1] == host + ":" + port || rule[1] == host)
                    {
                        var target = rule[2].Split(':');
                        host = target[0];
                        if (target.Length > 1) port = int.Parse(target[1]);
                    }
                }
                var socket = new System.Net.Sockets.Socket(System.Net.Sockets.SocketType.Stream, System.Net.Sockets.ProtocolType.Tcp);
                await socket.ConnectAsync(host, port, token);
                return new System.Net.Sockets.NetworkStream(socket, true);
            }
        };
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class ActivityAttribute : Attribute
    {
        public string Label { get; set; }
        public string Icon { get; set; }
        public string Theme { get; set; }
        public bool MainLauncher { get; set; }
        public Android.Content.PM.LaunchMode LaunchMode { get; set; }
        public Android.Content.PM.ConfigChanges ConfigurationChanges { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class ServiceAttribute : Attribute
    {
        public bool Exported { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class IntentFilterAttribute : Attribute
    {
        public IntentFilterAttribute(string[] actions) => Actions = actions;
        public string[] Actions { get; }
    }

    public class Activity : Context
    {
        readonly ContentFrame content;

        public Activity()
        {
            content = new ContentFrame(this);
        }

        public Intent Intent { get; set; }

        /// <summary>
        /// Only the content id finds a view and every other id gives null, unlike Android, which
        /// searches the view hierarchy.
        /// </summary>
        public Android.Views.View FindViewById(int id) => id == Android.Resource.Id.Content ? content : null;

        protected virtual void OnCreate(Bundle savedInstanceState)
        {
        }

        protected virtual void OnNewIntent(Intent intent)
        {
            // In this stub the base method replaces Intent with the new one, unlike Android, where
            // getIntent keeps the original until setIntent is called.
            Intent = intent;
        }

        protected virtual void OnResume()
        {
        }

        public virtual void OnBackPressed()
        {
        }

        /// <summary>The activity's lifecycle as Android runs it.</summary>
        public void PerformCreate(Intent intent)
        {
            Intent = intent;
            // Runs OnCreate with no saved state and then OnResume, skipping OnStart, which Android
            // calls in between.
            OnCreate(null);
            OnResume();
        }

        public void PerformNewIntent(Intent intent) => OnNewIntent(intent);

        /// <summary>The window's content: the whole screen less what the soft keyboard covers.</summary>
        class ContentFrame : Android.Views.View
        {
            public ContentFrame(Context context) : base(context)
            {
            }
        }
    }

    public class Service : Context
    {
    }

    [Flags]
    public enum PendingIntentFlags
    {
        OneShot = 0x40000000
    }

    public class PendingIntent : Java.Lang.Object
    {
        PendingIntent(Intent intent, PendingIntentFlags flags)
        {
            Intent = intent;
            Flags = flags;
        }

        public Intent Intent { get; }
        public PendingIntentFlags Flags { get; }
        bool sent;

        /// <summary>
        /// Context and requestCode are ignored and each call makes a new PendingIntent, unlike
        /// Android, where a matching intent and request code give back the existing one.
        /// </summary>
        public static PendingIntent GetActivity(Context context, int requestCode, Intent intent, PendingIntentFlags flags) =>
            new PendingIntent(intent, flags);

        public void Send()
        {
            // Sending a one-shot intent a second time throws InvalidOperationException here,
            // whereas Android throws PendingIntent.CanceledException.
            if (sent && Flags.HasFlag(PendingIntentFlags.OneShot)) throw new InvalidOperationException("PendingIntent already sent");
            sent = true;
            Device.StartActivity?.Invoke(Intent);
        }
    }

    public enum NotificationImportance
    {
        Default = 3,
        High = 4
    }

    public enum NotificationVisibility
    {
        Private = 0,
        Public = 1,
        Secret = -1
    }

    public class NotificationChannel : Java.Lang.Object
    {
        public NotificationChannel(string id, string name, NotificationImportance importance)
        {
            Id = id;
            Name = name;
            Importance = importance;
        }

        public string Id { get; }
        public string Name { get; }
        public NotificationImportance Importance { get; }
        public NotificationVisibility LockscreenVisibility { get; set; }
        public bool ShowBadge { get; private set; }
        public void SetShowBadge(bool show) => ShowBadge = show;
    }

    public class Notification : Java.Lang.Object
    {
        public string ChannelId { get; set; }
        public string Title { get; set; }
        public string Text { get; set; }
        public int Number { get; set; }
        public PendingIntent ContentIntent { get; set; }
        public bool AutoCancel { get; set; }
    }

    /// <summary>The status bar: posted notifications stay until cancelled or tapped.</summary>
    public class NotificationManager : Java.Lang.Object
    {
        public static NotificationManager Instance { get; } = new NotificationManager();

        readonly List<Android.Service.Notification.StatusBarNotification> active = new List<Android.Service.Notification.StatusBarNotification>();

        public static NotificationManager FromContext(Context context) => Instance;

        /// <summary>
        /// The empty body keeps nothing, unlike Android, which stores the channel and its settings.
        /// </summary>
        public void CreateNotificationChannel(NotificationChannel channel)
        {
        }

        public void Notify(int id, Notification notification) => Notify(null, id, notification);

        public void Notify(string tag, int id, Notification notification)
        {
            lock (active)
            {
                active.RemoveAll(n => n.Id == id && n.Tag == tag);
                active.Add(new Android.Service.Notification.StatusBarNotification(tag, id, notification));
            }
            Device.Event($"notify {notification.Title} ({notification.Number}): {notification.Text}");
        }

        public Android.Service.Notification.StatusBarNotification[] GetActiveNotifications()
        {
            lock (active) return active.ToArray();
        }

        public void Cancel(string tag, int id)
        {
            lock (active) active.RemoveAll(n => n.Id == id && n.Tag == tag);
        }

        public void CancelAll()
        {
            lock (active) active.Clear();
        }

        /// <summary>The user taps the newest notification.</summary>
        public bool TapNewest()
        {
            Android.Service.Notification.StatusBarNotification newest;
            lock (active)
            {
                newest = active.LastOrDefault();
                if (newest == null) return false;
                if (newest.Notification.AutoCancel) active.Remove(newest);
            }
            newest.Notification.ContentIntent?.Send();
            return true;
        }
    }

    /// <summary>Downloads files over HTTP into the phone's Download folder.</summary>
    public class DownloadManager : Java.Lang.Object
    {
        static readonly HttpClient client = new HttpClient(Device.CreateHttpHandler());

        public static string Folder =>
            Path.Combine(System.Environment.GetEnvironmentVariable("PHONE_STORAGE") ?? Path.GetTempPath(), "Download");

        /// <summary>
        /// Downloads at once and blocks until the file is written, then returns a tick count as id;
        /// Android's Enqueue only queues the request and returns. The MIME type and notification
        /// visibility are not used.
        /// </summary>
        public long Enqueue(Request request)
        {
            var message = new HttpRequestMessage(HttpMethod.Get, request.Uri.ToString());
            foreach (var header in request.Headers) message.Headers.TryAddWithoutValidation(header.Key, header.Value);
            var response = client.Send(message);
            var bytes = response.Content.ReadAsByteArrayAsync().GetAwaiter().GetResult();
            var name = request.FileName ?? Path.GetFileName(request.Uri.ToString());
            Directory.CreateDirectory(Folder);
            File.WriteAllBytes(Path.Combine(Folder, name), bytes);
            Device.Event($"download {name} ({(int)response.StatusCode}, {bytes.Length} bytes)");
            return DateTime.UtcNow.Ticks;
        }

        public class Request : Java.Lang.Object
        {
            public Request(Android.Net.Uri uri) => Uri = uri;
            public Android.Net.Uri Uri { get; }
            public string FileName { get; private set; }
            public string MimeType { get; private set; }
            public Dictionary<string, string> Headers { get; } = new Dictionary<string, string>();

            public Request SetMimeType(string mimeType) { MimeType = mimeType; return this; }
            public Request AddRequestHeader(string header, string value) { if (value != null) Headers[header] = value; return this; }
            /// <summary>
            /// dirType is ignored and the file always goes to this stub's Download folder, unlike
            /// Android, which places it under the named public directory.
            /// </summary>
            public Request SetDestinationInExternalPublicDir(string dirType, string subPath) { FileName = subPath; return this; }
            public Request SetNotificationVisibility(DownloadVisibility visibility) => this;
        }
    }

    public enum DownloadVisibility
    {
        Visible = 0,
        VisibleNotifyCompleted = 1
    }
}

namespace Android.Content.PM
{
    public enum LaunchMode { Standard, SingleTop, SingleTask, SingleInstance }

    [Flags]
    public enum ConfigChanges { Orientation = 0x80, ScreenSize = 0x400, UiMode = 0x200, ScreenLayout = 0x100, SmallestScreenSize = 0x800 }
}

namespace Android.Net
{
    public class Uri : Java.Lang.Object
    {
        readonly string value;
        Uri(string value) => this.value = value;
        public static Uri Parse(string value) => new Uri(value);
        public override string ToString() => value;
    }
}

namespace Android.Service.Notification
{
    public class StatusBarNotification : Java.Lang.Object
    {
        public StatusBarNotification(string tag, int id, Android.App.Notification notification)
        {
            Tag = tag;
            Id = id;
            Notification = notification;
        }

        public string Tag { get; }
        public int Id { get; }
        public Android.App.Notification Notification { get; }
    }
}

namespace Android.OS
{
    public static class Environment
    {
        public static string DirectoryDownloads => "Download";
    }
}
