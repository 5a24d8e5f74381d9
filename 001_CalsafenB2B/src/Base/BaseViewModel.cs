using System.Reactive.Disposables;
using System.Threading.Tasks;
using Calsafen.B2B.Services.CustomLog;
using Calsafen.B2B.Services.Dependency;
using Calsafen.B2B.Services.Navigation;
using ReactiveUI;

namespace Calsafen.B2B.Base
{
    /// <summary>
    /// View model base: services from the dependency service, and subscriptions that live from
    /// AppearingAsync to DisappearingAsync in Disposables.
    /// </summary>
    public class BaseViewModel : ReactiveObject
    {
        private bool isLoading;

        public BaseViewModel(IDependencyService dependencyService)
        {
            LogService = dependencyService.Get<ILogService>();
            NavigationService = dependencyService.Get<INavigationService>();
        }

        public ILogService LogService { get; }

        public INavigationService NavigationService { get; }

        public CompositeDisposable Disposables { get; } = new CompositeDisposable();

        public bool IsLoading
        {
            get => isLoading;
            set => this.RaiseAndSetIfChanged(ref isLoading, value);
        }

        public virtual Task AppearingAsync()
        {
            return Task.CompletedTask;
        }

        /// <summary>
        /// Clears what the last AppearingAsync subscribed, since the next one subscribes again.
        /// </summary>
        public virtual Task DisappearingAsync()
        {
            Disposables.Clear();
            return Task.CompletedTask;
        }
    }
}
