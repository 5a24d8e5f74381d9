/*
 * Side menu view that fills a list from a JSON menu description and reports taps as navigation
 * requests. The host calls ManageEvents to tie the list's selection stream to a disposable group,
 * and LoadMenu to fill the list and user header. Each selected item raises NavigationRequest with
 * its Id. IsNecessaryLoadMenu starts true and turns false only after a load succeeds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using Calsafen.B2B.Model;
using Calsafen.B2B.Services.CustomLog;
using Newtonsoft.Json;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Calsafen.B2B.Controls
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class MenuView : ContentView
    {
        private ILogService logService;

        public MenuView()
        {
            logService = DependencyService.Get<ILogService>();

            InitializeComponent();

            // XAML bindings resolve against this view's own properties.
            BindingContext = this;

            IsNecessaryLoadMenu = true;
        }

        public bool IsNecessaryLoadMenu { get; set; }

        public event EventHandler<string> NavigationRequest;

        public void ManageEvents(CompositeDisposable disposables)
        {
            // The subscription ends when the passed group is disposed, and stream errors go to the
            // log service.
            disposables.Add(Observable.FromEventPattern<SelectedItemChangedEventArgs>(h => this.LvMenuItems.ItemSelected += h,
                        h => this.LvMenuItems.ItemSelected -= h)
                .Subscribe(e => this.ItemSelected(e.EventArgs.SelectedItem as CustomMenuItem), logService.LogError));
        }

        private void ItemSelected(CustomMenuItem selectedItem)
        {
            if (selectedItem != null)
            {
                NavigationRequest?.Invoke(this, selectedItem.Id);
                // Clearing the selection lets the same item be tapped again; the resulting null
                // selection is ignored by the check above.
                LvMenuItems.SelectedItem = null;
            }
        }

        public void LoadMenu(string jsonMenu, string userName)
        {
            try
            {
                var menuItems = JsonConvert.DeserializeObject<List<CustomMenuItem>>(jsonMenu);

                // Only visible Button entries are listed, and the UserInfo entry feeds the header
                // instead; a null deserialization result throws here and lands in the catch.
                this.LvMenuItems.ItemsSource = menuItems.Where(mi => mi.Visible && mi.Type == CustomMenuItemType.Button).ToList();

                var customerInfo = menuItems?.FirstOrDefault(mi => mi.Type == CustomMenuItemType.UserInfo);
                this.LbCustomer.Text = customerInfo?.Text;
                this.LbUser.Text = userName;
                this.ImUser.Source = customerInfo?.ImgUrl;

                this.IsNecessaryLoadMenu = false;
            }
            catch (Exception ex)
            {
                this.IsNecessaryLoadMenu = true;

                logService.LogError(ex);
            }
            finally
            {
                // Runs on success and failure alike, so the loading indicators always give way to
                // the header and list.
                this.GridUserInfoLoading.IsVisible = false;
                this.AiMenu.IsVisible = false;
                this.GridUserInfo.IsVisible = true;
                this.LvMenuItems.IsVisible = true;
            }
        }
    }
}
