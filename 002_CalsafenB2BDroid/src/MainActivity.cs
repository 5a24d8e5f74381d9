/*
 * Android entry activity. It initialises Xamarin.Essentials and Forms, records itself in
 * ActivityProvider and loads the Forms App. It opens the notifications screen when the starting
 * intent, or any later one, carries "NotificationTag".
 */
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Calsafen.B2B.Features.Main;

namespace Calsafen.B2B.Droid
{
    /// <summary>
    /// SingleTop makes an intent aimed at this activity while it is on top arrive in OnNewIntent,
    /// not in a new activity.
    /// </summary>
    [Activity(Label = "Calsafen B2B", Icon = "@drawable/FastDrip", MainLauncher = true, LaunchMode = LaunchMode.SingleTop,
        ConfigurationChanges = ConfigChanges.ScreenSize | ConfigChanges.Orientation)]
    public class MainActivity : global::Xamarin.Forms.Platform.Android.FormsAppCompatActivity
    {
        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            Xamarin.Essentials.Platform.Init(this, savedInstanceState);
            global::Xamarin.Forms.Forms.Init(this, savedInstanceState);
            // Set before App is created, so the activity is already available while App is
            // constructed.
            ActivityProvider.CurrentActivity = this;

            LoadApplication(new App());

            ShowNotifications(Intent);
        }

        protected override void OnNewIntent(Intent intent)
        {
            base.OnNewIntent(intent);
            ShowNotifications(intent);
        }

        /// <summary>
        /// A tapped notification carries "NotificationTag" and opens the notifications card.
        /// </summary>
        private void ShowNotifications(Intent intent)
        {
            if (intent != null && intent.HasExtra("NotificationTag"))
            {
                // The task is discarded, so OnCreate and OnNewIntent return without waiting for
                // the screen to open.
                _ = MainView.ShowNotificationsInScreenAsync();
            }
        }
    }
}
