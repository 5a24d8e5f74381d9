/*
 * Wraps the Xamarin.Forms dependency service behind IDependencyService. A lazily created singleton
 * registers five service implementations, and Get resolves them later. RegisterDependencies must
 * run before any Get for these interfaces, and App's constructor calls it first.
 */
using Calsafen.B2B.Services.AlertDialog;
using Calsafen.B2B.Services.CustomLog;
using Calsafen.B2B.Services.Navigation;
using Calsafen.B2B.Services.Track;

using Xamarin.Forms;

namespace Calsafen.B2B.Services.Dependency
{
    public class CustomDependencyService : IDependencyService
    {
        private static CustomDependencyService instance;
        public static IDependencyService Instance
        {
            get
            {
                instance = instance ?? new CustomDependencyService();
                return instance;
            }
        }

        public T Get<T>() where T : class
        {
            // By default DependencyService.Get returns one shared instance per interface, so these
            // services behave as singletons.
            return DependencyService.Get<T>();
        }

        public void RegisterDependencies()
        {
            DependencyService.Register<ITrackService, TrackService>();
            DependencyService.Register<ILogService, LogService>();
            DependencyService.Register<IAlertDialogService, AlertDialogService>();
            DependencyService.Register<INavigationService, NavigationService>();

            DependencyService.Register<IUserService, UserService>();
        }
    }
}
