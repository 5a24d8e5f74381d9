/*
 * Base page for views bound to a BaseViewModel. Its constructor resolves the log and keyboard
 * services, applies the iOS safe area and the shared background colour, and registers
 * CreateBindings with ReactiveUI activation. Appearing and disappearing turn keyboard
 * notifications on and off and forward the event to the view model. While the page is active,
 * keyboard show and hide events from the service reach the virtual KeyboardWillShow and
 * KeyboardWillHide hooks, and show heights pass through a running maximum first.
 */
using System;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using Calsafen.B2B.Services.CustomLog;
using Calsafen.B2B.Services.Dependency;
using Calsafen.B2B.Services.Keyboard;
using ReactiveUI;
using ReactiveUI.XamForms;
using Xamarin.Forms;
using Xamarin.Forms.PlatformConfiguration;
using Xamarin.Forms.PlatformConfiguration.iOSSpecific;
using Application = Xamarin.Forms.Application;

namespace Calsafen.B2B.Base
{
    /// <summary>
    /// Custom MVVM ContentPage taking in account Logging, and Keyboard management, universal for Android and iOS
    /// </summary>
    /// <typeparam name="TViewModel">BaseViewModel object</typeparam>
    public class BaseContentPage<TViewModel> : ReactiveContentPage<TViewModel> where TViewModel : BaseViewModel
    {
        /// <summary>
        /// Holds the runtime type name, so log lines name the concrete subclass rather than the
        /// base class.
        /// </summary>
        string typeName;

        public BaseContentPage()
        {
            LogService = CustomDependencyService.Instance.Get<ILogService>();
            KeyboardService = CustomDependencyService.Instance.Get<IKeyboardService>();

            On<iOS>().SetUseSafeArea(true);
            // The resource key must exist in the application's resources, or the indexer throws;
            // the cast fails if the stored value is not a Color.
            BackgroundColor = (Color)Application.Current.Resources["BackgroundViewsColor"];

            typeName = GetType().ToString();

            LogService.Log($"Creating {typeName}", Services.CustomLog.LogType.InternalInformation, ".ctor");

            //CreateBindings is triggered every time a Page is activated. Easy mode + Reactive + Keyboard events
            this.WhenActivated(d => CreateBindings(d));
        }

        protected ILogService LogService { get; private set; }

        protected IKeyboardService KeyboardService { get; private set; }

        protected override void OnAppearing()
        {
            LogService.Log("Appearing " + typeName);

            base.OnAppearing();
            KeyboardService.RegisterForKeyboardNotifications();

            // The returned task is not awaited, so OnAppearing returns before the view model
            // finishes; a null view model is skipped.
            ViewModel?.AppearingAsync();
        }

        protected override void OnDisappearing()
        {
            LogService.Log("Disappearing " + typeName);

            base.OnDisappearing();
            KeyboardService.UnRegisterForKeyboardNotifications();

            ViewModel?.DisappearingAsync();
        }

        /// <summary>
        /// Overrides should call the base so the keyboard subscriptions are still made. Each
        /// subscription goes into disposables, and disposing them on deactivation detaches the
        /// handlers from the keyboard service.
        /// </summary>
        protected virtual CompositeDisposable CreateBindings(CompositeDisposable disposables)
        {
            LogService.Log("Creating bindings " + typeName);

            IObservable<EventPattern<KeyboardEventArgs>> KeyboardWillHideObservable = Observable.FromEventPattern<KeyboardEventArgs>(h => KeyboardService.KeyboardWillHide += h, h => KeyboardService.KeyboardWillHide -= h);
            disposables.Add(KeyboardWillHideObservable.Subscribe((ep) =>
            {
                KeyboardWillHide();
            }));


            IObservable<EventPattern<KeyboardEventArgs>> KeyboardWillShowObservable = Observable.FromEventPattern<KeyboardEventArgs>(h => KeyboardService.KeyboardWillShow += h, h => KeyboardService.KeyboardWillShow -= h);
            disposables.Add(KeyboardWillShowObservable.Subscribe((ep) =>
            {
                var args = ep.EventArgs;
                NotifyKeyboardWillShow(args.Height);
            }));

            return disposables;
        }

        double keyboardHeight = 0;

        protected virtual void KeyboardWillHide()
        {
        }

        protected virtual void KeyboardWillShow(double height)
        {
        }

        void NotifyKeyboardWillShow(double newKeyboardHeight)
        {
            // Keeps the largest height ever reported and never lowers it, not even on hide. After
            // heights of 300 and then 260, both calls pass 300.
            keyboardHeight = keyboardHeight > newKeyboardHeight ? keyboardHeight : newKeyboardHeight;
            KeyboardWillShow(keyboardHeight);
        }
    }
}
