using Calsafen.B2B.Base;
using Calsafen.B2B.Controls;
using System;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Calsafen.B2B.Base.Extensions;
using FFImageLoading.Forms;
using Lottie.Forms;

namespace Calsafen.B2B.Features.Main
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class MainView : BaseContentPage<MainViewModel>
    {



        /// <summary>
        /// The menu is opened in admin mode on the toolbar; the login-screen buttons below switch
        /// it back off.
        /// </summary>
        async void OnPopupMenu(System.Object sender, System.EventArgs e)
        {
            this.tbContent.SetAdminMode(true);
            await this.MenuView.ShowMenu();
        }

        #region Login buttons

        async void OnGoRegister(System.Object sender, System.EventArgs e)
        {
            this.tbContent.SetAdminMode(false);
            this.BtnGoRegister.Focus();
            // Without internet the no-connectivity page is shown and the web view source is
            // cleared, so nothing half-loaded is left behind it.
            if (Connectivity.NetworkAccess != NetworkAccess.Internet)
            {
                await this.ViewModel.NavigateToNoConnectivityViewCommand.Execute();
                this.WvContent.Source = null;
                return;
            }
            // The loading flag is set and cleared around a synchronous call, so it only brackets
            // the start of the web view navigation.
            this.BtnGoRegister.IsLoading = true;
            this.keyboardService.HideKeyboard();
            this.WvContent.GoRegister();
            this.BtnGoRegister.IsLoading = false;
        }

        async void OnGoToGeneratePassword(System.Object sender, System.EventArgs e)
        {
            this.tbContent.SetAdminMode(false);
            this.BtnGoToGeneratePassword.Focus();
            if (Connectivity.NetworkAccess != NetworkAccess.Internet)
            {
                await this.ViewModel.NavigateToNoConnectivityViewCommand.Execute();
                this.WvContent.Source = null;
                return;
            }
            this.BtnGoToGeneratePassword.IsLoading = true;
            this.keyboardService.HideKeyboard();
            this.WvContent.GoToGeneratePassword();
            this.BtnGoToGeneratePassword.IsLoading = false;
        }

        async void OnGoNoCliente(System.Object sender, System.EventArgs e)
        {
            this.BtnGoNoCliente.Focus();
            if (Connectivity.NetworkAccess != NetworkAccess.Internet)
            {
                await this.ViewModel.NavigateToNoConnectivityViewCommand.Execute();
                this.WvContent.Source = null;
                return;
            }
            this.BtnGoNoCliente.IsLoading = true;
            this.keyboardService.HideKeyboard();
            this.WvContent.GoNoCliente();
            this.BtnGoNoCliente.IsLoading = false;
        }

        async void OnDoLogin(System.Object sender, System.EventArgs e)
        {
            this.BtnDoLogin.Focus();
            // Login is skipped silently when either field is empty or whitespace, before any
            // connectivity check.
            if (string.IsNullOrWhiteSpace(this.EnUser.Text) || string.IsNullOrWhiteSpace(this.EnPass.Text)) return;
            if (Connectivity.NetworkAccess != NetworkAccess.Internet)
            {
                await this.ViewModel.NavigateToNoConnectivityViewCommand.Execute();
                this.WvContent.Source = null;
                return;
            }
            // The loading flag is not cleared here; it stays on until the web view reports back
            // after login.
            this.BtnDoLogin.IsLoading = true;
            this.keyboardService.HideKeyboard();
            // Credentials come from the view model, not the entries, so the entries are expected
            // to be bound to User and Password.
            this.WvContent.DoLogin.Invoke(ViewModel.LoginMode, ViewModel.User, ViewModel.Password);
        }

        #endregion

        #region Lifecycle and events management

        async Task HandleAndroidBackbuttonPressAsync(object o, BackButtonPressedEventArgsEx args)
        {
            // The press is always marked handled, so the platform never closes the page on its
            // own.
            args.Handled = true;
            // Order matters: an open menu closes first, then the scanner bar, then web history,
            // then logout, and only then the page itself.
            if (await this.MenuView.HideMenu()) return;
            if (this.isScannerBarVisible)
            {
                await BarcodeView.Hide();
                return;
            }
            MainThread.BeginInvokeOnMainThread(
                () =>
                {
                    if (this.WvContent.CanGoBack)
                    {
                        this.tbContent.SetAdminMode(false);
                        this.WvContent.GoBack();
                        return;
                    }
                    // Off the login grid and outside the agent and admin portals, back logs the
                    // customer out rather than leaving the page.
                    if (
                        !this.GridContentLogin.IsVisible
                        && (!this.WvContent.Source.ToString().Contains(Strings.WebUrl_Agent)
                            && !this.WvContent.Source.ToString().Contains(Strings.WebUrl_Admin))
                    )
                    {
                        this.WvContent.InjectLogout();
                        return;
                    }
                    this.Close();
                    // After closing, the modal stack is cleared so no earlier modal page shows
                    // through.
                    this.ViewModel.NavigationService.ClearModalStack();
                }
            );
        }


        public override async Task AppearingAsync()
        {
            await base.AppearingAsync();
            // Registered views are disposed when the page disappears, through Disposables.Clear.
            this.Disposables.Add(this.MenuView);
            this.Disposables.Add(this.NotificationView);
            this.Disposables.Add(this.BarcodeView);
            // The handler is added on every appearing and removed on disappearing, keeping at most
            // one subscription.
            this.AndroidBackPressed += HandleAndroidBackbuttonPressAsync;
        }

        public override Task DisappearingAsync()
        {
            this.Disposables.Clear();
            this.AndroidBackPressed -= HandleAndroidBackbuttonPressAsync;
            return base.DisappearingAsync();
        }

        #endregion


        #region WebView methods

        public async void LoginRequested()
        {
            // CanAutoLogin is true only on its first call, so a later return to the base URL shows
            // the login screen instead of logging in again.
            bool thereIsCredentials = this.ViewModel.CanAutoLogin();
            CheckLoginVersion();
            if (thereIsCredentials)
            {
                BtnDoLogin.IsLoading = true;
                EnPass.Text = ViewModel.Password;
                EnUser.Text = ViewModel.User;
                GridContentWeb.IsVisible = true;
                // The login grid is hidden and the web grid shown before login, so saved
                // credentials never flash on screen.
                GridContentLogin.Opacity = 0;
                GridContentLogin.IsVisible = false;

                this.WvContent.DoLogin.Invoke(ViewModel.LoginMode, ViewModel.User, ViewModel.Password);
                return;
            }
            this.tbContent.ClearTitle();
            // Without stored credentials, history and source are cleared so back cannot return to
            // an earlier session.
            this.WvContent.ClearBrowserHistory();
            this.WvContent.Source = null;
        }

        async void WebMessageReceived(object sender, Xamarin.Forms.WebNavigatedEventArgs e)
        {
            this.currentUrl = e.Url;
            // A failed navigation counts as offline only when the device truly has no internet;
            // other failures go through the normal path.
            if (e.Result == WebNavigationResult.Failure && Connectivity.NetworkAccess != NetworkAccess.Internet)
            {
                await this.ViewModel.NavigateToNoConnectivityViewCommand.Execute();
                this.WvContent.Source = null;
                await this.BarcodeView.Hide();
                return;
            }

            // Landing on the base URL while the login grid is hidden means the portal has logged
            // out or expired, so login runs again.
            if (currentUrl == WebViewBase.BASE_URL && !GridContentLogin.IsVisible)
            {
                this.LoginRequested();
            }

            if (currentUrl != WebViewBase.BASE_URL)
            {
                // The menu and user id are loaded only off the base URL, where the portal page can
                // supply them.
                if (this.MenuView.IsNecessaryLoadMenu)
                {
                    this.WvContent.LoadMenu();
                    this.WvContent.LoadUserId();
                }
            }


            // The scanner bar is shown again after each navigation so it stays bound to the
            // current page.
            if (this.isScannerBarVisible) await BarcodeView.Show(this.WvContent);
            tbContent.AllowBackNavigation = this.WvContent.CanGoBack;

            ManageToolBarVisibility();

            HideToolBarActivityIndicator();


        }

        #endregion


    }
}
