using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Service.Notification;
using Firebase.Messaging;
using Calsafen.B2B.Base;
using Calsafen.B2B.Services.Notifications;
using AndroidX.Core.App;
using Xamarin.Essentials;
using Newtonsoft.Json;

namespace Calsafen.B2B.Droid
{
    [Service]
    [IntentFilter(new[] { "com.google.firebase.MESSAGING_EVENT" })]
    public class MyFirebaseMessagingService : FirebaseMessagingService
    {
        public override void OnNewToken(string token)
        {
            CommonKeys.AndroidToken = token;
            Preferences.Set(CommonKeys.TOKEN_KEY, CommonKeys.AndroidToken);
        }

        // Async void: exceptions after the first await are not observed by the caller, and
        // Firebase does not wait for the storage write.
        public async override void OnMessageReceived(RemoteMessage remoteMessage)
        {
            base.OnMessageReceived(remoteMessage);
            // Firebase doesn't clear notification after 5 mins, so 
            // we have to do this manually.
            RemoveFirebaseOrigianlNotificaitons();

            // We have to make sure if it's the notification we are looking for.
            NotificationReceived notif = ReadNotification(remoteMessage);
           
            // A null result means the message is not one of ours, so nothing is stored or shown.
            if (notif != null)
            {
                // Store first so the shown number includes this message.
                int allNotificationsCount = await ManageNotificationAsync(notif);
                CreateNotification(notif, allNotificationsCount);
            }

        }

        private NotificationReceived ReadNotification(RemoteMessage remoteMessage)
        {
            // A payload without the "message" key is not ours and gives null; only data messages
            // carrying it reach the stored list.
            if (!remoteMessage.Data.TryGetValue("message", out string msg)) return null;
            return NotificationReceived.FromJson(msg);
        }

        private Notification CreateNotification(NotificationReceived notificationMessage, int messageCount)
        {
            // The app name serves as channel id, channel name and description, so SetChannelId
            // below matches the created channel.
            string channelId = AppInfo.Name;

            var notificationManager = NotificationManager.FromContext(this);
            var resultIntent = new Intent(this, typeof(MainActivity));

            // Reuse the main activity if it is already on top of the stack
            resultIntent.AddFlags(ActivityFlags.SingleTop);

            // We want to send user to specific page when the notification is clicked.
            resultIntent.PutExtra("NotificationTag", notificationMessage.Tag);
            
            // Request code 0 and the same intent target mean each new notification reuses one
            // PendingIntent slot; OneShot lets it fire only once.
            var resultPendingIntent = PendingIntent.GetActivity(this, 0, resultIntent, PendingIntentFlags.OneShot);

            NotificationCompat.Builder builder = null;

            if (Build.VERSION.SdkInt >= BuildVersionCodes.O)
            {
                var channel = new NotificationChannel(channelId, channelId, NotificationImportance.High)
                {
                    LockscreenVisibility = NotificationVisibility.Public
                };
                channel.SetShowBadge(true);

                if (channel != null)
                {
                    notificationManager.CreateNotificationChannel(channel);
                    builder = new NotificationCompat.Builder(this, channel.Id);
                }
            }
            else
            {
                builder = new NotificationCompat.Builder(this);
            }

            Notification outputNotify = null;

            if (builder != null)
            {
                var bigtext = new NotificationCompat.BigTextStyle();
                bigtext.BigText(notificationMessage.Text);
                builder.SetSmallIcon(Resource.Drawable.FastDrip)
                    .SetChannelId(channelId)
                    .SetContentIntent(resultPendingIntent)
                    .SetNumber(messageCount)
                    .SetContentTitle(notificationMessage.Title)
                    .SetStyle(bigtext)
                    .SetVisibility((int)NotificationVisibility.Public)
                    .SetAutoCancel(true);

                outputNotify = builder.Build();

                // Tag for the single notification
                notificationManager.Notify(0, outputNotify);
            }

            return outputNotify;
        }

        private void RemoveFirebaseOrigianlNotificaitons()
        {
            // When the notification is sent by the 'notification' payload the first time,
            // it is persisted in the notification panel for some periods of time.
            // I think it's 5 minutes or 15 minutes. This dangling slows device down
            // and cause duplicated UI. 
            //
            // So if you want to completely remove this notification, you have to make the
            // manual cleanup the very first notification that sent to the device. 
            //
            // If you don't know what to do, please see the https://firebase.google.com/docs/cloud-messaging/android/receive
            // and read for the 'REFERENCE'. If you already read it, you should find a method like below
            // to remove a notificaiton. "json.getString("tag")" is important to remove it!!!

            var notifManager = GetSystemService(Context.NotificationService) as NotificationManager;
            if (notifManager == null)
            {
                return;
            }

            // GetActiveNotifications needs API 23, so older devices skip the cleanup.
            if (Build.VERSION.SdkInt < BuildVersionCodes.M)
            {
                return;
            }
            StatusBarNotification[] toCancel = notifManager.GetActiveNotifications();
            if (toCancel == null)
            {
                return;
            }

            foreach (var item in toCancel)
            {
                string tag = item.Tag;
                int id = item.Id;
                // Only notifications whose tag contains "FCM-Notification" are cancelled; our own
                // id 0 notification has no tag and survives.
                if (tag != null && tag.Contains("FCM-Notification"))
                {
                    notifManager.Cancel(tag, id);
                }
            }
        }

        // One message at a time reads and writes the stored list, so none is lost.
        private static readonly SemaphoreSlim storedNotificationsLock = new SemaphoreSlim(1, 1);

        // Appends to the stored JSON list and returns the new length; nothing here trims the list,
        // so it grows with every message.
        private async Task<int> ManageNotificationAsync(NotificationReceived notificationReceived)
        {
            await storedNotificationsLock.WaitAsync();
            try
            {
                string serializedReceivedNotifcations = await SecureStorage.GetAsync(CommonKeys.NotificationsSettingsKey);

                // An absent or empty stored value starts a fresh list.
                List<NotificationReceived> notifications = string.IsNullOrEmpty(serializedReceivedNotifcations) ? new List<NotificationReceived>() :
                    JsonConvert.DeserializeObject<List<NotificationReceived>>(serializedReceivedNotifcations);

                notifications.Add(notificationReceived);
                await SecureStorage.SetAsync(CommonKeys.NotificationsSettingsKey, JsonConvert.SerializeObject(notifications));
                return notifications.Count;
            }
            finally
            {
                storedNotificationsLock.Release();
            }
        }

    }
}
