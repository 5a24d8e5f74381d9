/*
 * Turns the events of the web view, toolbar, barcode view and side menu into Rx subscriptions and
 * adds each to the CompositeDisposable it is given, so disposing that one object detaches every
 * handler. It also drives the login screen. BaseUrlLoadedAsync asks the page for the login colour
 * and images, reveals the login grid and sets baseUrlLoaded. It then calls LoginModeSubscription,
 * which runs the mode's JavaScript and restyles the form through DesignAdmin, DesignAgent or
 * DesignUser, before an optional auto-login. LoginDone later swaps the login grid for the web
 * content. The baseUrlLoaded, settedMode and iteration fields are shared between these methods.
 */
using System;
using System.Linq.Expressions;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading.Tasks;
using Calsafen.B2B.Base;
using Calsafen.B2B.Controls;
using Calsafen.B2B.Helper;
using Calsafen.B2B.Model;
using ReactiveUI;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using ZXing.Net.Mobile.Forms;
using static Calsafen.B2B.Helper.JavascriptHelper;

namespace Calsafen.B2B.Features.Main
{
    [XamlFilePath("Features\\Main\\MainView.xaml")]
    public partial class MainView : BaseContentPage<MainViewModel>
    {
        /// <summary>
        /// FromEventPattern attaches the handler only when subscribed and detaches it when the
        /// subscription is disposed. ObserveOn(RxApp.MainThreadScheduler) runs each handler on the
        /// main thread scheduler whatever thread raises the event, because every handler here
        /// changes views.
        /// </summary>
        private void ObserveWebViewEvents(CompositeDisposable disposables)
        {
            IObservable<EventPattern<WebNavigatingEventArgs>> wvContentNavigatingEventPattern = Observable.FromEventPattern<WebNavigatingEventArgs>(
                h => WvContent.Navigating += h,
                h => WvContent.Navigating -= h);

            disposables.Add(wvContentNavigatingEventPattern
                .ObserveOn(RxApp.MainThreadScheduler)
                .Subscribe(x => WvContent_Navigating(x.EventArgs), LogService.LogError));

            IObservable<EventPattern<WebNavigatedEventArgs>> wvContentNavigatedEventPattern = Observable.FromEventPattern<WebNavigatedEventArgs>(
                h => WvContent.Navigated += h,
                h => WvContent.Navigated -= h);

            disposables.Add(wvContentNavigatedEventPattern
                .ObserveOn(RxApp.MainThreadScheduler)
                .Subscribe(x => WvContent_Navigated(x.EventArgs), LogService.LogError));

            IObservable<EventPattern<string>> wvContentMenuLoadedEventPattern = Observable.FromEventPattern<string>(
                h => WvContent.MenuLoaded += h,
                h => WvContent.MenuLoaded -= h);

            // The menu data string from the page is paired with the text currently in the user
            // entry, so the menu is built for whatever user name was typed at login.
            disposables.Add(wvContentMenuLoadedEventPattern
                .ObserveOn(RxApp.MainThreadScheduler)
                .Subscribe(x => MenuView.LoadMenu(x.EventArgs, EnUser.Text), LogService.LogError));

            IObservable<EventPattern<string>> wvContentOrderSelectedEventPattern = Observable.FromEventPattern<string>(
                h => WvContent.OrderSelected += h,
                h => WvContent.OrderSelected -= h);

            disposables.Add(wvContentOrderSelectedEventPattern
                .ObserveOn(RxApp.MainThreadScheduler)
                .Subscribe(x => WvContent_OrderSelected(x.EventArgs), LogService.LogError));

            IObservable<EventPattern<string>> wvContentPrintingErrorEventPattern = Observable.FromEventPattern<string>(
                h => WvContent.PrintingError += h,
                h => WvContent.PrintingError -= h);

            disposables.Add(wvContentPrintingErrorEventPattern
                .ObserveOn(RxApp.MainThreadScheduler)
                .Subscribe(x => DisplayAlert(Calsafen.B2B.Resources.Strings.AlertError, x.EventArgs, Calsafen.B2B.Resources.Strings.AlertOk), LogService.LogError));

            IObservable<EventPattern<string>> wvContentUserIdLoadedEventPattern = Observable.FromEventPattern<string>(
                h => WvContent.UserIdLoaded += h,
                h => WvContent.UserIdLoaded -= h);

            // An async lambda passed to Subscribe becomes async void, so the command's faults,
            // which its ThrownExceptions log, are caught here rather than rethrown.
            disposables.Add(wvContentUserIdLoadedEventPattern
                .ObserveOn(RxApp.MainThreadScheduler)
                .Subscribe(async x => await ViewModel.RegisterPushNotificationsCommand.Execute(x.EventArgs).Catch(Observable.Return(Unit.Default)), LogService.LogError));

            IObservable<EventPattern<string>> wvContentColorLoginButtonLoadedEventPattern = Observable.FromEventPattern<string>(
                h => WvContent.ColorLoginButtonLoaded += h,
                h => WvContent.ColorLoginButtonLoaded -= h);

            disposables.Add(wvContentColorLoginButtonLoadedEventPattern
                .ObserveOn(RxApp.MainThreadScheduler)
                .Subscribe(x => ChangeColorsStyle(Color.FromHex(x.EventArgs)), LogService.LogError));

            IObservable<EventPattern<string>> wvContentImageClientLoadedEventPattern = Observable.FromEventPattern<string>(
                h => WvContent.ImageClientLoaded += h,
                h => WvContent.ImageClientLoaded -= h);

            disposables.Add(wvContentImageClientLoadedEventPattern
                .ObserveOn(RxApp.MainThreadScheduler)
                .Subscribe(ImageClientLoadedSubscription, LogService.LogError));

            IObservable<EventPattern<string>> wvContentImageLoginLoadedEventPattern = Observable.FromEventPattern<string>(
                h => WvContent.ImageLoginLoaded += h,
                h => WvContent.ImageLoginLoaded -= h);

            disposables.Add(wvContentImageLoginLoadedEventPattern
                .ObserveOn(RxApp.MainThreadScheduler)
                .Subscribe(ImageLoginLoadedSubscription, LogService.LogError));

            // WhenAnyValue emits the current value as soon as it is subscribed and then on each
            // change, so the toolbar indicator matches the download state from the start. This
            // subscription has no ObserveOn.
            disposables.Add(WvContent
                .WhenAnyValue(o => o.IsDownloadingFiles)
                .Subscribe(o =>
                {
                    if (o)
                    {
                        ShowToolBarActivityIndicator();
                    }
                    else
                    {
                        HideToolBarActivityIndicator();
                    }
                }, LogService.LogError));

            // Same pattern as above, but for the busy flag and the indicator over the web view.
            disposables.Add(WvContent
                .WhenAnyValue(o => o.IsBusy)
                .Subscribe(o =>
                {
                    if (o)
                    {
                        ShowWebViewActivityIndicator();
                    }
                    else
                    {
                        HideWebViewActivityIndicator();
                    }
                }, LogService.LogError));
        }

        /// <summary>
        /// Does nothing until BaseUrlLoadedAsync has set baseUrlLoaded, because the page must exist
        /// to receive the mode script. Each Design method returns the colours and opacity through
        /// out parameters and restyles the entries, label and mode buttons itself. This method then
        /// applies those values to the shared controls.
        /// </summary>
        private async Task LoginModeSubscription(LoginMode mode)
        {
            if (!baseUrlLoaded)
            {
                return;
            }

            Color primaryColor;
            Color backgroundViewColor;
            Color borderColor;
            double opacity;

            // LoginMode.User and any unrecognised value both take the default branch, so an
            // unknown mode is styled as a normal user.
            switch (mode)
            {
                case LoginMode.Admin:
                    // The page's mode script is awaited before restyling, so the page switches
                    // mode before the native form changes colour.
                    await WvContent.EvaluateJavaScriptAsync(SetAdminMode());
                    DesignAdmin(out primaryColor, out backgroundViewColor, out borderColor, out opacity);
                    break;

                case LoginMode.Agent:
                    await WvContent.EvaluateJavaScriptAsync(SetAgentMode());
                    DesignAgent(out primaryColor, out backgroundViewColor, out borderColor, out opacity);
                    break;

                case LoginMode.User:
                default:
                    await WvContent.EvaluateJavaScriptAsync(SetUserMode());
                    DesignUser(out primaryColor, out backgroundViewColor, out borderColor, out opacity);
                    break;
            }

            FrLoginBackground.BackgroundColor = backgroundViewColor;
            BtnDoLogin.TextColor = backgroundViewColor;
            BtnGoRegister.TextColor = primaryColor;
            BtnGoNoCliente.TextColor = primaryColor;
            BtnGoToAdmin.TextColor = primaryColor;
            BtnGoToAgent.TextColor = primaryColor;
            BtnGoToGeneratePassword.TextColor = primaryColor;

            ImgLoginBackground.Opacity = opacity;

            tbContent.LoginMode = mode;

            // The login image and button colour are requested again because they follow the mode.
            // iteration++ sends the current value and then advances the shared counter. If
            // iteration is 3, this call sends "3" and the next caller, here or in
            // BaseUrlLoadedAsync, sends "4".
            WvContent.LoadImageLogin.Invoke();
            WvContent.LoadColorLoginButton.Invoke(iteration++.ToString());
            // BaseUrlLoadedAsync reads this flag to decide whether to wait before auto-login.
            settedMode = true;
        }

        /// <summary>
        /// Admin styling: white text on black entries, accent from the AdminModePrimaryColor
        /// resource, background image at 0.7 opacity.
        /// </summary>
        private void DesignAdmin(out Color primaryColor, out Color backgroundViewColor, out Color borderColor, out double opacity)
        {
            primaryColor = (Color)Application.Current.Resources["AdminModePrimaryColor"];
            backgroundViewColor = Color.Black;
            borderColor = (Color)Application.Current.Resources["AdminModePrimaryColor"];

            EnUser.TextColor = Color.White;
            EnPass.TextColor = Color.White;
            EnUser.BackgroundColor = backgroundViewColor;
            EnPass.BackgroundColor = backgroundViewColor;

            LblRememberPassword.TextColor = primaryColor;

            // BtnGoToAdmin and BtnGoToAgent are relabelled and rebound so the pair always offers
            // the two modes other than the current one. Here that is user and agent, despite the
            // button names.
            BtnGoToAdmin.Text = Calsafen.B2B.Resources.Strings.LoginToUser;
            BtnGoToAgent.Text = Calsafen.B2B.Resources.Strings.LoginToAgent;

            BtnGoToAdmin.Command = ViewModel.GoToUserCommand;
            BtnGoToAgent.Command = ViewModel.GoToAgentCommand;

            opacity = 0.7;
        }

        /// <summary>
        /// Agent styling uses the same colours and opacity as admin. Only the mode buttons differ.
        /// </summary>
        private void DesignAgent(out Color primaryColor, out Color backgroundViewColor, out Color borderColor, out double opacity)
        {
            primaryColor = (Color)Application.Current.Resources["AdminModePrimaryColor"];
            backgroundViewColor = Color.Black;
            borderColor = (Color)Application.Current.Resources["AdminModePrimaryColor"];

            EnUser.TextColor = Color.White;
            EnPass.TextColor = Color.White;
            EnUser.BackgroundColor = backgroundViewColor;
            EnPass.BackgroundColor = backgroundViewColor;

            LblRememberPassword.TextColor = primaryColor;

            // From agent mode the two buttons lead to admin and user.
            BtnGoToAdmin.Text = Calsafen.B2B.Resources.Strings.LoginToAdmin;
            BtnGoToAgent.Text = Calsafen.B2B.Resources.Strings.LoginToUser;

            BtnGoToAdmin.Command = ViewModel.GoToAdminCommand;
            BtnGoToAgent.Command = ViewModel.GoToUserCommand;

            opacity = 0.7;
        }
        /// <summary>
        /// User styling takes the theme's PrimaryColor and BackgroundViewsColor resources, uses
        /// black-on-white entries and shows the background image at 0.8 opacity.
        /// </summary>
        private void DesignUser(out Color primaryColor, out Color backgroundViewColor, out Color borderColor, out double opacity)
        {
            primaryColor = (Color)Application.Current.Resources["PrimaryColor"];
            backgroundViewColor = (Color)Application.Current.Resources["BackgroundViewsColor"];
            borderColor = Color.Gray;

            EnUser.TextColor = Color.Black;
            EnPass.TextColor = Color.Black;
            EnUser.BackgroundColor = Color.White;
            EnPass.BackgroundColor = Color.White;

            LblRememberPassword.TextColor = Color.Black;

            // From user mode the buttons keep their natural targets, admin and agent.
            BtnGoToAdmin.Text = Calsafen.B2B.Resources.Strings.LoginToAdmin;
            BtnGoToAgent.Text = Calsafen.B2B.Resources.Strings.LoginToAgent;

            BtnGoToAdmin.Command = ViewModel.GoToAdminCommand;
            BtnGoToAgent.Command = ViewModel.GoToAgentCommand;

            opacity = 0.8;
        }

        /// <summary>
        /// The toolbar is first asked to wire its own events into the same disposables. Its
        /// requests are then mapped onto web view actions: back navigation, menu, scanner and
        /// logout. Cart, search and home are handled by clicking page elements by their WebViewBase
        /// IDs. These subscriptions have no ObserveOn, so each handler runs on the thread that
        /// raised the event.
        /// </summary>
        private void ObserveToolBaseEvents(CompositeDisposable disposables)
        {
            tbContent.ManageEvents(disposables);

            IObservable<EventPattern<object>> tbContentBackNavigationRequestEventPattern = Observable.FromEventPattern(
                h => tbContent.BackNavigationRequest += h,
                h => tbContent.BackNavigationRequest -= h);

            disposables.Add(tbContentBackNavigationRequestEventPattern
                .Subscribe(_ => WvContent.GoBack(), LogService.LogError));

            IObservable<EventPattern<object>> tbContentMenuRequestEventPattern = Observable.FromEventPattern(
                h => tbContent.MenuRequest += h,
                h => tbContent.MenuRequest -= h);

            disposables.Add(tbContentMenuRequestEventPattern
                .Subscribe(_ => ShowMenu(), LogService.LogError));

            IObservable<EventPattern<object>> tbContentShoppingCartRequestEventPattern = Observable.FromEventPattern(
                h => tbContent.ShoppingCartRequest += h,
                h => tbContent.ShoppingCartRequest -= h);

            disposables.Add(tbContentShoppingCartRequestEventPattern
                .Subscribe(_ => WvContent.ClickElement.Invoke(WebViewBase.CART_BUTTON_ID), LogService.LogError));

            IObservable<EventPattern<object>> tbContentSearchRequestEventPattern = Observable.FromEventPattern(
                h => tbContent.SearchRequest += h,
                h => tbContent.SearchRequest -= h);

            disposables.Add(tbContentSearchRequestEventPattern
                .Subscribe(_ => WvContent.ClickElement.Invoke(WebViewBase.SEARCH_BUTTON_ID), LogService.LogError));

            IObservable<EventPattern<object>> tbContentHomeNavigationRequestEventPattern = Observable.FromEventPattern(
                h => tbContent.HomeNavigationRequest += h,
                h => tbContent.HomeNavigationRequest -= h);

            disposables.Add(tbContentHomeNavigationRequestEventPattern
                .Subscribe(_ => WvContent.ClickElement.Invoke(WebViewBase.HOME_BUTTON_ID), LogService.LogError));

            IObservable<EventPattern<object>> tbContentScannerRequestEventPattern = Observable.FromEventPattern(
                h => tbContent.ScannerRequest += h,
                h => tbContent.ScannerRequest -= h);

            // The scanner button passes null while the barcode view's show/hide event passes its
            // event pattern. TbContentScannerSubscriptionAsync serves both, and the argument tells
            // it which source fired.
            disposables.Add(tbContentScannerRequestEventPattern
                .Subscribe(async _ => await TbContentScannerSubscriptionAsync(null), LogService.LogError));

            IObservable<EventPattern<ShowHideEventArgs>> tbContentScannerShowEventPattern = Observable.FromEventPattern<ShowHideEventArgs>(
                h => BarcodeView.ShowHideEvent += h,
                h => BarcodeView.ShowHideEvent -= h);

            disposables.Add(tbContentScannerShowEventPattern
                .Subscribe(async ep => await TbContentScannerSubscriptionAsync(ep), LogService.LogError));

            IObservable<EventPattern<object>> tbContentLogoutEventPattern = Observable.FromEventPattern(
                h => tbContent.Logout += h,
                h => tbContent.Logout -= h);

            // The stored user is removed in the view model before the page is sent to its logout
            // URL.
            disposables.Add(tbContentLogoutEventPattern
                .Subscribe(_ =>
                {
                    ViewModel.RemoveUser();
                    WvContent.GoToLogout();
                }, LogService.LogError));
        }

        /// <summary>
        /// Lets the menu view wire its own events first. A tap on the close-menu area hides the
        /// menu, and a navigation request's URL string is handed to MenuNavigationRequested.
        /// </summary>
        private void ObserveMenuEvents(CompositeDisposable disposables)
        {
            MenuView.ManageEvents(disposables);

            IObservable<EventPattern<object>> tapCloseMenuTappedEventPattern = Observable.FromEventPattern(
                h => TapCloseMenu.Tapped += h,
                h => TapCloseMenu.Tapped -= h);

            disposables.Add(tapCloseMenuTappedEventPattern
                .Subscribe(_ => HideMenu(), LogService.LogError));

            IObservable<EventPattern<string>> menuViewNavigationRequestEventPattern = Observable.FromEventPattern<string>(
                h => MenuView.NavigationRequest += h,
                h => MenuView.NavigationRequest -= h);

            disposables.Add(menuViewNavigationRequestEventPattern
                .Subscribe(url => MenuNavigationRequested(url.EventArgs), LogService.LogError));
        }

        /// <summary>
        /// When the menu view reports it needs loading, the menu, user id and client image are
        /// requested from the page. Their answers arrive later through the MenuLoaded, UserIdLoaded
        /// and ImageClientLoaded subscriptions in ObserveWebViewEvents.
        /// </summary>
        private async void ShowMenu()
        {
            if (MenuView.IsNecessaryLoadMenu)
            {
                WvContent.LoadMenu.Invoke();
                WvContent.LoadUserId.Invoke();
                WvContent.LoadImageClient.Invoke();
            }

            // The grid becomes visible before animating so the slide-in can be seen. The menu
            // slides to x = 0 while the overlay fades to half opacity, both at once.
            GridMenu.IsVisible = true;
            await Task.WhenAll(
                MenuView.TranslateTo(0, 0),
                GridBlankMenu.FadeTo(0.5));
        }
        /// <summary>
        /// Reverses ShowMenu: the menu slides menuWidth to the left while the overlay fades out.
        /// Only after both finish is the grid hidden, so the slide-out stays visible.
        /// </summary>
        private async void HideMenu()
        {
            await Task.WhenAll(
                MenuView.TranslateTo(-menuWidth, 0),
                GridBlankMenu.FadeTo(0));

            GridMenu.IsVisible = false;
        }

        /// <summary>
        /// Called once the base URL has loaded. It first requests the login colour and images,
        /// awaits ManageModes, then swaps the login activity indicator for the login grid with a
        /// 250 ms fade and a scale to full size.
        /// </summary>
        private async Task BaseUrlLoadedAsync()
        {
            WvContent.LoadColorLoginButton.Invoke(iteration++.ToString());
            WvContent.LoadImageLogin.Invoke();
            WvContent.LoadImageClient.Invoke();

            await ManageModes();

            GridLogin.IsVisible = true;
            AiLogin.IsVisible = false;
            AiLogin.IsRunning = false;
            await Task.WhenAll(
                GridLogin.FadeTo(1, 250),
                GridLogin.ScaleTo(1));

            // The flag must be set before LoginModeSubscription, which returns early while it
            // is false.
            if (!baseUrlLoaded)
            {
                baseUrlLoaded = true;
            }

            // The login mode is applied only now, after the flag is set, so its JavaScript reaches
            // a loaded page.
            await LoginModeSubscription(ViewModel.LoginMode);

            // If auto-login is allowed and no mode has been applied yet, a one-second delay comes
            // before DoLogin.
            if (ViewModel.CanAutoLogin())
            {
                if (!settedMode)
                {
                    await Task.Delay(1000);
                }

                DoLogin();
            }

            // The register and no-client buttons leave their loading state last, whether or not
            // auto-login ran.
            BtnGoRegister.IsLoading = false;
            BtnGoNoCliente.IsLoading = false;
        }

        /// <summary>
        /// Runs after a successful login. Admin and agent modes both switch the toolbar into admin
        /// mode, and the user mode does not.
        /// </summary>
        private async void LoginDone()
        {
            BtnDoLogin.IsLoading = false;

            tbContent.SetAdminMode(ViewModel.LoginMode == LoginMode.Admin || ViewModel.LoginMode == LoginMode.Agent);
            LbError.Text = string.Empty;

            // The web grid is shown before the fade so its fade-in is visible.
            GridContentWeb.IsVisible = true;

            // The user is saved only when a password was entered. An empty or whitespace-only
            // password field skips the save.
            if (!string.IsNullOrWhiteSpace(EnPass.Text))
            {
                await ViewModel.SaveUserAsync();
            }

            // The login panel fades out and slides down by the page height plus 10 while the web
            // content fades in.
            await Task.WhenAll(
                GridContentLogin.FadeTo(0),
                GridContentWeb.FadeTo(1),
                GridContentLogin.TranslateTo(0, Height + 10));

            // The password is cleared only after the save and the animations, so SaveUserAsync can
            // still use the entry.
            EnPass.Text = string.Empty;
            GridContentLogin.IsVisible = false;
            // The toolbar appears only when the web view has a source whose URL is neither the
            // register page nor the forgotten-password page.
            GridToolBar.IsVisible = WvContent.Source != null &&
                ((WvContent.Source as UrlWebViewSource).Url != WebViewBase.REGISTER_URL &&
                (WvContent.Source as UrlWebViewSource).Url != WebViewBase.FORGOTTEN_PASSWORD_URL);

            // Notifications come last, once the web content is showing.
            await ShowNotificationsAsync();
        }

        /// <summary>
        /// Passes the web view to NotificationView, which shows the notifications.
        /// </summary>
        private async Task ShowNotificationsAsync()
        {
            await NotificationView.ShowNotificationsAsync(WvContent);
        }
    }
}
