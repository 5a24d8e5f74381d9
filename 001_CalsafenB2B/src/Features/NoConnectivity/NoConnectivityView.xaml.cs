/*
 * Shows either a "checking" grid or a "no connectivity" grid based on the view model's
 * CheckingConnectivity flag. The same flag drives the button's loading state, and the button runs
 * the view model's check command. Every binding goes into the disposables set the caller supplies.
 */
using System.Reactive.Disposables;

using Calsafen.B2B.Base;

using ReactiveUI;

namespace Calsafen.B2B.Features.NoConnectivity
{
    public partial class NoConnectivityView : BaseContentPage<NoConnectivityViewModel>
    {
        public NoConnectivityView()
        {
            InitializeComponent();
        }

        protected override CompositeDisposable CreateBindings(CompositeDisposable disposables)
        {
            base.CreateBindings(disposables);

            disposables.Add(this.OneWayBind(ViewModel,
                                            vm => vm.CheckingConnectivity,
                                            v => v.GridCheckingConnectivity.IsVisible));

            // The negation keeps exactly one grid visible: true shows the checking grid, false
            // shows the no-connectivity grid.
            disposables.Add(this.OneWayBind(ViewModel,
                                            vm => vm.CheckingConnectivity,
                                            v => v.GridNoConnectivity.IsVisible,
                                            c => !c));

            disposables.Add(this.OneWayBind(ViewModel,
                                            vm => vm.CheckingConnectivity,
                                            v => v.BtnCheckConnectivity.IsLoading));

            disposables.Add(this.OneWayBind(ViewModel,
                                            vm => vm.CheckConnectivityCommand,
                                            v => v.BtnCheckConnectivity.Command));

            // Returns the same set it received, so disposing it removes every binding made here.
            return disposables;
        }
    }
}
