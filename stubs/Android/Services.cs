// Stand-ins for Android.Print, AndroidX.Core.App (NotificationCompat), Firebase.Messaging and the
// notification hub client (WindowsAzure.Messaging): print jobs, notifications, the device's
// Firebase token and the hub's registrations print as device events.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Android.App;
using Android.Content;

namespace Android.Print
{
    public class PrintAttributes : Java.Lang.Object
    {
        public class Builder
        {
            public PrintAttributes Build() => new PrintAttributes();
        }
    }

    public class PrintDocumentAdapter : Java.Lang.Object
    {
        public PrintDocumentAdapter(string documentName, string url)
        {
            DocumentName = documentName;
            Url = url;
        }

        public string DocumentName { get; }
        public string Url { get; }
    }

    public class PrintJob : Java.Lang.Object
    {
        public PrintJob(string name) => Name = name;
        public string Name { get; }
    }

    public class PrintManager : Java.Lang.Object
    {
        /// <summary>
        /// Unlike Android's PrintManager, which opens the system print dialog, this only records a
        /// device event and returns a new job.
        /// </summary>
        public PrintJob Print(string printJobName, PrintDocumentAdapter documentAdapter, PrintAttributes attributes)
        {
            Device.Event($"print {printJobName} ({documentAdapter.Url})");
            return new PrintJob(printJobName);
        }
    }
}

namespace AndroidX.Core.App
{
    public class NotificationCompat
    {
        public class Style
        {
        }

        public class BigTextStyle : Style
        {
            public string Text { get; private set; }

            public BigTextStyle BigText(string text)
            {
                Text = text;
                return this;
            }
        }

        public class Builder
        {
            readonly Notification notification = new Notification();
            string text;

            public Builder(Context context)
            {
            }

            public Builder(Context context, string channelId)
            {
                notification.ChannelId = channelId;
            }

            /// <summary>
            /// The icon is ignored here, while the real builder stores it on the notification.
            /// </summary>
            public Builder SetSmallIcon(int icon) => this;
            public Builder SetChannelId(string channelId) { notification.ChannelId = channelId; return this; }
            public Builder SetContentIntent(PendingIntent intent) { notification.ContentIntent = intent; return this; }
            public Builder SetNumber(int number) { notification.Number = number; return this; }
            public Builder SetContentTitle(string title) { notification.Title = title; return this; }
            public Builder SetContentText(string contentText) { text = contentText; return this; }
            /// <summary>
            /// Here a BigTextStyle's text replaces the content text, so whichever of the two calls
            /// comes last sets the text; Android keeps both and shows the big text when the
            /// notification is expanded.
            /// </summary>
            public Builder SetStyle(Style style) { if (style is BigTextStyle big) text = big.Text; return this; }
            /// <summary>
            /// The visibility is ignored here, while the real builder stores it on the
            /// notification.
            /// </summary>
            public Builder SetVisibility(int visibility) => this;
            public Builder SetAutoCancel(bool autoCancel) { notification.AutoCancel = autoCancel; return this; }

            public Notification Build()
            {
                notification.Text = text;
                return notification;
            }
        }
    }
}

namespace Firebase.Messaging
{
    public class RemoteMessage : Java.Lang.Object
    {
        public RemoteMessage(IDictionary<string, string> data) => Data = data;
        public IDictionary<string, string> Data { get; }
    }

    /// <summary>
    /// The app's messaging service. Firebase gives the device a token once (OnNewToken) and hands
    /// each data message to OnMessageReceived.
    /// </summary>
    public class FirebaseMessagingService : Service
    {
        public virtual void OnNewToken(string token)
        {
        }

        public virtual void OnMessageReceived(RemoteMessage message)
        {
        }

        static Type ServiceType() => AppDomain.CurrentDomain.GetAssemblies()
            .Where(a => !a.IsDynamic)
            .SelectMany(a => { try { return a.GetTypes(); } catch { return Type.EmptyTypes; } })
            .FirstOrDefault(t => typeof(FirebaseMessagingService).IsAssignableFrom(t) && t != typeof(FirebaseMessagingService)
                && t.GetCustomAttributes(typeof(IntentFilterAttribute), false).Cast<IntentFilterAttribute>()
                    .Any(f => f.Actions.Contains("com.google.firebase.MESSAGING_EVENT")));

        static string TokenFile => Path.Combine(
            System.Environment.GetEnvironmentVariable("PHONE_STORAGE") ?? Path.GetTempPath(), "firebase-token");

        /// <summary>On the app's first start Firebase issues the device's token.</summary>
        public static void IssueTokenIfNew()
        {
            if (File.Exists(TokenFile)) return;
            var token = "fcm-" + Guid.NewGuid().ToString("N");
            Directory.CreateDirectory(Path.GetDirectoryName(TokenFile));
            File.WriteAllText(TokenFile, token);
            Create()?.OnNewToken(token);
        }

        /// <summary>A data message arrives from Firebase.</summary>
        public static void Deliver(IDictionary<string, string> data) => Create()?.OnMessageReceived(new RemoteMessage(data));

        static FirebaseMessagingService Create()
        {
            var type = ServiceType();
            return type == null ? null : (FirebaseMessagingService)Activator.CreateInstance(type);
        }
    }
}

namespace WindowsAzure.Messaging
{
    public class Registration : Java.Lang.Object
    {
        public Registration(string registrationId) => RegistrationId = registrationId;

        public string RegistrationId { get; }
    }

    /// <summary>The notification hub: registrations kept by device token, in this process.</summary>
    public class NotificationHub : Java.Lang.Object
    {
        static readonly Dictionary<string, Registration> registrations = new Dictionary<string, Registration>();

        public NotificationHub(string notificationHubPath, string connectionString, Context context)
        {
            Path = notificationHubPath;
        }

        public string Path { get; }

        public Registration Register(string pnsHandle, params string[] tags)
        {
            if (string.IsNullOrEmpty(pnsHandle)) throw new ArgumentException("The PNS handle is empty", nameof(pnsHandle));
            var registration = new Registration(Guid.NewGuid().ToString("N"));
            lock (registrations) registrations[pnsHandle] = registration;
            Device.Event($"hub register {Path} {pnsHandle} [{string.Join(", ", tags)}]");
            return registration;
        }

        public void UnregisterAll(string pnsHandle)
        {
            bool removed;
            lock (registrations) removed = registrations.Remove(pnsHandle ?? string.Empty);
            Device.Event($"hub unregister {Path} {pnsHandle}" + (removed ? string.Empty : " (none)"));
        }
    }
}
