/*
 * Base content view for a BaseViewModel that logs its creation. Each time a non-null view model
 * arrives through the binding context, it disposes the previous activation registration and
 * registers CreateBindings with ReactiveUI activation again.
 */
using System;
using System.Reactive.Disposables;
using Calsafen.B2B.Services.CustomLog;
using Calsafen.B2B.Services.Dependency;
using ReactiveUI;
using ReactiveUI.XamForms;

namespace Calsafen.B2B.Base
{
    public class BaseContentView<TViewModel> : ReactiveContentView<TViewModel> where TViewModel : BaseViewModel
    {
        string typeName;
        IDisposable activation;

        public BaseContentView()
        {
            LogService = CustomDependencyService.Instance.Get<ILogService>();
            typeName = GetType().ToString();

            LogService.Log("Creating " + typeName, Services.CustomLog.LogType.InternalInformation, ".ctor");
        }

        protected ILogService LogService { get; private set; }

        protected override void OnBindingContextChanged()
        {
            base.OnBindingContextChanged();
            LogService.Log($"Binding contex changed in {typeName}");
            // With no view model there is nothing to bind, and any earlier activation stays in
            // place.
            if (ViewModel is null)
            {
                return;
            }

            // A new view model replaces the activation of the previous one, so bindings exist once.
            activation?.Dispose();
            activation = this.WhenActivated(d => CreateBindings(d));
        }

        /// <summary>
        /// The default only logs. Subclasses add their subscriptions to disposables, which are
        /// disposed when the view deactivates.
        /// </summary>
        protected virtual CompositeDisposable CreateBindings(CompositeDisposable disposables)
        {
            LogService.Log("Creating bindings " + typeName);
            return disposables;
        }
    }

}
