using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Android.App;
using Calsafen.B2B.Base;
using Calsafen.B2B.Droid.Services;
using Calsafen.B2B.Services.Notifications;
using WindowsAzure.Messaging;
using Xamarin.Essentials;

[assembly: Xamarin.Forms.Dependency(typeof(NotificationsService))]

namespace Calsafen.B2B.Droid.Services
{
    /// <summary>
    /// Registers the device's Firebase token, stored by MyFirebaseMessagingService, with the
    /// notification hub.
    /// </summary>
    public class NotificationsService : INotificationsService
    {
        public object RegistrationID { get; set; }

        private NotificationHub Hub =>
            new NotificationHub(CommonKeys.NotificationHubName, CommonKeys.NotificationHubConectionString, ActivityProvider.CurrentActivity);

        public Task RegisterForPushNotifications(IEnumerable<string> tags)
        {
            var token = Preferences.Get(CommonKeys.TOKEN_KEY, string.Empty);
            // Without a token from Firebase there is nothing the hub could send to.
            if (string.IsNullOrEmpty(token)) return Task.CompletedTask;

            // The hub is reached over the network, so not on the main thread.
            return Task.Run(() => RegistrationID = Hub.Register(token, tags.ToArray()).RegistrationId);
        }

        public Task UnregisterForPushNotifications()
        {
            var token = Preferences.Get(CommonKeys.TOKEN_KEY, string.Empty);
            if (string.IsNullOrEmpty(token)) return Task.CompletedTask;

            return Task.Run(() =>
            {
                Hub.UnregisterAll(token);
                RegistrationID = null;
            });
        }

        public Task ClearNotifications()
        {
            NotificationManager.FromContext(ActivityProvider.CurrentActivity).CancelAll();
            return Task.CompletedTask;
        }
    }
}
