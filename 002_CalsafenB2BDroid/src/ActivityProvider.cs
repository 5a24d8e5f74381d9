/*
 * Keeps one static activity reference that callers assign, so other code can reach that activity
 * and its root content view.
 */
using Android.App;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;

namespace Calsafen.B2B.Droid
{
    public class ActivityProvider
    {
        static Activity _currentActivity;

        public static Activity CurrentActivity 
        { 
            get {
                return _currentActivity;
            }
            set {
                _currentActivity = value;
            } 
        }

        public static View RootContentView
        {
            get
            {
                // Reading this before CurrentActivity is assigned calls FindViewById on null and
                // throws a NullReferenceException.
                return CurrentActivity.FindViewById(Android.Resource.Id.Content);
            }
        }
    }
}
