/*
 * Holds fixed strings shared across the app: the site base address, notification hub settings, key
 * names and a version label.
 */
namespace Calsafen.B2B.Base
{
	public static class CommonKeys
	{
		public static string BaseUrl => "https://shop.example/";

		public static string NotificationHubName => "TestingNotificationHub";
		public static string NotificationHubConectionString => "Endpoint=sb://notifications.example/;SharedAccessKeyName=DefaultFullSharedAccessSignature;SharedAccessKey=<SHARED_ACCESS_KEY>";

        public static string TOKEN_KEY => "FirebaseToken";
        public static string USER_ID_KEY => "UserId";

        /// <summary>
        /// This is the only mutable member, and it stays null until something assigns it.
        /// </summary>
        public static string AndroidToken { get; set; }
        public static string RevisionAppleVersion => "1.1";

        public static string NotificationsSettingsKey => "NotificationsSettingsKey";
        public static string AppSettingsKey => "AppSettingsKey";
    }
}
