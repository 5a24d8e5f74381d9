/*
 * Handles the login-screen buttons and the WebView navigation events of the main page. Each button
 * handler focuses its button first. If the device lacks full internet access, the handler opens
 * the no-connectivity view through the view model, clears the WebView source and stops. Otherwise
 * it hides the keyboard and asks the WebView to load the target page. The Navigated handler
 * records the current URL and uses it to decide whether to request login, load the menu, re-show
 * the barcode view and refresh the toolbar.
 */
using Calsafen.B2B.Base;
using Calsafen.B2B.Controls;
using System;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using FFImageLoading.Forms;
using Lottie.Forms;

namespace Calsafen.B2B.Features.Main
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class MainView : BaseContentPage<MainViewModel>
    {



        #region Login buttons

        async void GoRegister()
        {
            // The register and forgotten-password handlers turn admin mode off on the tab bar; the
            // no-client and login handlers leave it unchanged.
            this.tbContent.SetAdminMode(false);
            this.BtnGoRegister.Focus();
            // Any access level other than Internet, such as limited or local-only access, counts
            // as offline here.
            if (Connectivity.NetworkAccess != NetworkAccess.Internet)
            {
                await this.ViewModel.NavigateToNoConnectivityViewCommand.Execute();
                this.WvContent.Source = null;
                return;
            }
            this.BtnGoRegister.IsLoading = true;
            this.keyboardService.HideKeyboard();
            this.WvContent.GoRegister();
            this.BtnGoRegister.IsLoading = false;
        }

        async void GoForgottenPassword()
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

        async void GoNoCliente()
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

        async void DoLogin()
        {
            this.BtnDoLogin.Focus();
            // Both entries must hold non-whitespace text; otherwise the tap does nothing, not even
            // the connectivity check.
            if (string.IsNullOrWhiteSpace(this.EnUser.Text) || string.IsNullOrWhiteSpace(this.EnPass.Text)) return;
            if (Connectivity.NetworkAccess != NetworkAccess.Internet)
            {
                await this.ViewModel.NavigateToNoConnectivityViewCommand.Execute();
                this.WvContent.Source = null;
                return;
            }
            this.BtnDoLogin.IsLoading = true;
            this.keyboardService.HideKeyboard();
            // Passes the view model's mode, user and password to the WebView's login delegate; the
            // entry texts are only used for the blank check above.
            this.WvContent.DoLogin.Invoke(ViewModel.LoginMode, ViewModel.User, ViewModel.Password);
        }

        #endregion

        #region WebView methods

        async void WvContent_Navigated(Xamarin.Forms.WebNavigatedEventArgs e)
        {
            this.currentUrl = e.Url;
            // Only a failed navigation while offline goes to the no-connectivity view; a failure
            // with internet access falls through to the normal handling below.
            if (e.Result == WebNavigationResult.Failure && Connectivity.NetworkAccess != NetworkAccess.Internet)
            {
                await this.ViewModel.NavigateToNoConnectivityViewCommand.Execute();
                this.WvContent.Source = null;
                await this.BarcodeView.Hide();
                return;
            }

            // Returning to the base URL while the login grid is hidden counts as a request to show
            // the login again.
            if (currentUrl == WebViewBase.BASE_URL && !GridContentLogin.IsVisible)
            {
                this.LoginRequested();
            }

            if (currentUrl != WebViewBase.BASE_URL)
            {
                // The menu and user id are reloaded only on pages other than the base URL, and
                // only when the menu view reports that it needs loading.
                if (this.MenuView.IsNecessaryLoadMenu)
                {
                    this.WvContent.LoadMenu();
                    this.WvContent.LoadUserId();
                }
            }


            if (this.isScannerBarVisible) await BarcodeView.Show(this.WvContent);
            // After each navigation that is not an offline failure, the tab bar's back button
            // follows the WebView's own history.
            tbContent.AllowBackNavigation = this.WvContent.CanGoBack;

            ManageToolBarVisibility();

            HideToolBarActivityIndicator();


        }

        #endregion


    }
}
