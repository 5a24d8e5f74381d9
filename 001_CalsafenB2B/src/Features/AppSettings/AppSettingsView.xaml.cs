/*
 * Shows a settings page whose camera and external-reader toggles and two sound pickers are bound
 * to the view model's configuration, with an accept button bound to its command. The constructor
 * fills the pickers and sets the layout before any binding exists. CreateBindings then wires the
 * bindings and a size-change subscription into the disposables it is given, so they are released
 * together. Side padding is recomputed both from SizeChanged events and from OnSizeAllocated.
 */
using System;
using System.Reactive.Linq;
using ReactiveUI;
using Xamarin.Forms;

namespace Calsafen.B2B.Features.AppSettings
{
    public partial class AppSettingsView
    {
        public AppSettingsView()
        {
            Xamarin.Forms.PlatformConfiguration.WindowsSpecific.Application.SetImageDirectory(Xamarin.Forms.Application.Current.On<Xamarin.Forms.PlatformConfiguration.Windows>(), "Assets");

            InitializeComponent();

            // Each picker gets this single entry, so a bound sound value can only show as selected
            // when it equals this string.
            PickerOk.Items.Add(Calsafen.B2B.Resources.Strings.SettingsNotSound);
            PickerNotOk.Items.Add(Calsafen.B2B.Resources.Strings.SettingsNotSound);

            if (Device.RuntimePlatform == Device.UWP)
            {
                this.MainGrid.ColumnDefinitions[1].Width = new GridLength(250);
            }
        }

        protected override System.Reactive.Disposables.CompositeDisposable CreateBindings(System.Reactive.Disposables.CompositeDisposable disposables)
        {
            base.CreateBindings(disposables);

            // IsLoading drives the page's busy indicator.
            disposables.Add(this.OneWayBind(ViewModel, vm => vm.IsLoading, v => v.IsBusy));

            disposables.Add(this.Bind(ViewModel, vm => vm.AppConfiguration.UseCameraAsReader, v => v.SwitchUseCamera.IsToggled));
            disposables.Add(this.Bind(ViewModel, vm => vm.AppConfiguration.WithExternalReaderFastSaved, v => v.SwitchWithExternalReaderFastSave.IsToggled));
            disposables.Add(this.Bind(ViewModel, vm => vm.AppConfiguration.ReaderOkSound, v => v.PickerOk.SelectedItem));
            disposables.Add(this.Bind(ViewModel, vm => vm.AppConfiguration.ReaderNotOkSound, v => v.PickerNotOk.SelectedItem));

            disposables.Add(this.BindCommand(ViewModel, vm => vm.BtnAcceptCommand, v => v.BtnAccept));

            ////AdaptToScreen
            IObservable<System.Reactive.EventPattern<object>> SizeChanged = Observable.FromEventPattern(
                h => this.SizeChanged += h, h => this.SizeChanged -= h
            );
            disposables.Add(SizeChanged.Subscribe(this.SizeEventSubscription));

            return disposables;
        }

        protected override void OnSizeAllocated(double width, double height)
        {
            base.OnSizeAllocated(width, height);
            // Null is passed because the handler ignores its argument.
            SizeEventSubscription(null);
        }

        private void SizeEventSubscription(System.Reactive.EventPattern<object> _)
        {
            if (Device.Idiom != TargetIdiom.Phone)
            {
                // Each side gets a quarter of the width, e.g. 800 wide gives 200 left and right,
                // leaving half for content; phones keep their padding.
                this.Padding = new Thickness(this.Width / 4, 25, this.Width / 4, 25);
            }
        }
    }
}
