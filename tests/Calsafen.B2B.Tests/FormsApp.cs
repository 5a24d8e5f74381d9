/*
 * Brings up the Forms platform once per test process and gives it a new empty storage folder, the
 * app's registered services, an error-recording tracking service and an empty main page. OnMain
 * calls Start itself, so tests can call it first; it posts their work to the main looper and hands
 * the result or exception back through a task.
 */
using Calsafen.B2B.Services.Dependency;
using Calsafen.B2B.Services.Track;
using Android.OS;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;

namespace Calsafen.B2B.Tests
{
    /// <summary>
    /// The app's services and a main page on the phone stand-in, in this process, for tests of
    /// single parts. Errors that reach tracking are kept in Tracked.
    /// </summary>
    public static class FormsApp
    {
        static readonly object gate = new object();
        static bool started;

        public static List<(Exception Error, string Caller)> Tracked { get; } = new List<(Exception, string)>();

        public static void Start()
        {
            lock (gate)
            {
                // The flag is checked and set under the lock, so concurrent first calls from
                // several tests still set up the app only once per process.
                if (started) return;
                started = true;
                // Set before Forms.Init and the services start, so every run stores preferences
                // and secure values in a folder of its own that starts empty.
                System.Environment.SetEnvironmentVariable("PHONE_STORAGE", Path.Combine(Path.GetTempPath(), "forms-test-" + Guid.NewGuid().ToString("N")));
                var activity = new TestActivity();
                Forms.Init(activity, null);
                Looper.MainLooper.Invoke(() =>
                {
                    Droid.ActivityProvider.CurrentActivity = activity;
                    CustomDependencyService.Instance.RegisterDependencies();
                    DependencyService.RegisterSingleton<ITrackService>(new RecordingTrackService());
                    activity.Load(new Application { Resources = new Theme.Styles(), MainPage = new ContentPage() });
                    return 0;
                });
            }
        }

        /// <summary>Runs the work on the app's main thread, as the app runs it.</summary>
        public static Task<T> OnMain<T>(Func<Task<T>> work)
        {
            Start();
            // The completion source carries the posted work's result, or the exception it threw,
            // back to the caller, who can await it from any thread.
            var done = new TaskCompletionSource<T>();
            Looper.MainLooper.Post(async () =>
            {
                try { done.SetResult(await work()); }
                catch (Exception e) { done.SetException(e); }
            });
            return done.Task;
        }

        class TestActivity : FormsAppCompatActivity
        {
            public void Load(Application application) => LoadApplication(application);
        }

        class RecordingTrackService : ITrackService
        {
            public void TrackError(Exception ex, string methodCaller = null)
            {
                // Adds are locked on the list itself, so a test that reads Tracked while errors
                // arrive should take the same lock.
                lock (Tracked) Tracked.Add((ex, methodCaller));
            }

            public void TrackError(Exception ex, Dictionary<string, string> properties, string methodCaller = null) => TrackError(ex, methodCaller);
        }
    }
}
