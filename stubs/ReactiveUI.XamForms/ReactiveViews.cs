// Stand-in for ReactiveUI.XamForms: ReactiveContentPage<T> and ReactiveContentView<T> keep
// ViewModel and BindingContext in step, WhenActivated follows the page's Appearing/Disappearing,
// and RxApp.MainThreadScheduler posts through Device.BeginInvokeOnMainThread.
using System;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using ReactiveUI;
using Splat;
using Xamarin.Forms;

namespace ReactiveUI.XamForms
{
    static class XamFormsPlatform
    {
        static bool registered;

        public static void Register()
        {
            if (registered) return;
            registered = true;
            Locator.CurrentMutable.Register(() => new ActivationForViewFetcher(), typeof(IActivationForViewFetcher));
            RxApp.MainThreadScheduler = new DeviceMainThreadScheduler();
        }
    }

    /// <summary>Schedules work on the UI thread through Device.BeginInvokeOnMainThread.</summary>
    public class DeviceMainThreadScheduler : LocalScheduler
    {
        public override IDisposable Schedule<TState>(TState state, TimeSpan dueTime, Func<IScheduler, TState, IDisposable> action)
        {
            var disposable = new SingleAssignmentDisposable();
            void Run() => Device.BeginInvokeOnMainThread(() =>
            {
                if (!disposable.IsDisposed) disposable.Disposable = action(this, state);
            });
            if (dueTime <= TimeSpan.Zero)
                Run();
            else
                Device.StartTimer(dueTime, () => { Run(); return false; });
            return disposable;
        }
    }

    /// <summary>Activation of pages by Appearing/Disappearing; views follow the page they are on.</summary>
    public class ActivationForViewFetcher : IActivationForViewFetcher
    {
        public int GetAffinityForView(Type view) =>
            typeof(Page).IsAssignableFrom(view) || typeof(View).IsAssignableFrom(view) ? 10 : 0;

        /// <summary>
        /// Pages follow Appearing and Disappearing, but a View gets one true and never a false, so
        /// it stays active whatever its visibility, unlike ReactiveUI's own fetcher, which follows
        /// a view's IsVisible.
        /// </summary>
        public IObservable<bool> GetActivationForView(IActivatableView view)
        {
            if (view is Page page)
            {
                return Observable.Merge(
                    Observable.FromEventPattern(h => page.Appearing += h, h => page.Appearing -= h).Select(_ => true),
                    Observable.FromEventPattern(h => page.Disappearing += h, h => page.Disappearing -= h).Select(_ => false));
            }

            // A view is active from the moment it asks.
            return Observable.Return(view is View);
        }
    }

    public class ReactiveContentPage<TViewModel> : ContentPage, IViewFor<TViewModel> where TViewModel : class
    {
        public static readonly BindableProperty ViewModelProperty = BindableProperty.Create(
            nameof(ViewModel), typeof(TViewModel), typeof(ReactiveContentPage<TViewModel>), default(TViewModel),
            propertyChanged: (b, o, n) => ((ReactiveContentPage<TViewModel>)b).BindingContext = n);

        static ReactiveContentPage() => XamFormsPlatform.Register();

        public TViewModel ViewModel
        {
            get => (TViewModel)GetValue(ViewModelProperty);
            set => SetValue(ViewModelProperty, value);
        }

        object IViewFor.ViewModel
        {
            get => ViewModel;
            set => ViewModel = (TViewModel)value;
        }

        protected override void OnBindingContextChanged()
        {
            base.OnBindingContextChanged();
            ViewModel = BindingContext as TViewModel;
        }
    }

    public class ReactiveContentView<TViewModel> : ContentView, IViewFor<TViewModel> where TViewModel : class
    {
        public static readonly BindableProperty ViewModelProperty = BindableProperty.Create(
            nameof(ViewModel), typeof(TViewModel), typeof(ReactiveContentView<TViewModel>), default(TViewModel),
            propertyChanged: (b, o, n) => ((ReactiveContentView<TViewModel>)b).BindingContext = n);

        static ReactiveContentView() => XamFormsPlatform.Register();

        public TViewModel ViewModel
        {
            get => (TViewModel)GetValue(ViewModelProperty);
            set => SetValue(ViewModelProperty, value);
        }

        object IViewFor.ViewModel
        {
            get => ViewModel;
            set => ViewModel = (TViewModel)value;
        }

        protected override void OnBindingContextChanged()
        {
            base.OnBindingContextChanged();
            ViewModel = BindingContext as TViewModel;
        }
    }
}
