/*
 * Handles UI events for the main page, which holds a login panel and a web view with a toolbar and
 * an optional barcode scanner bar above it. The scanner toggle animates a grid row and the web
 * view's top margin together. It shares isScannerBarVisible, isScannerOpenning and
 * previousTopMarginWebView with ManageToolBarVisibility, which recomputes the margin. Login
 * handling fades panels and then probes the loaded page with JavaScript to decide which mode
 * buttons to show. An element counts as present only when reading its id returns a non-blank
 * string without throwing.
 */
using Calsafen.B2B.Base;
using Calsafen.B2B.Controls;
using Calsafen.B2B.Extensions;
using Calsafen.B2B.Model;
using Calsafen.B2B.Resources;
using System;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using ZXing;

namespace Calsafen.B2B.Features.Main
{
	public partial class MainView : BaseContentPage<MainViewModel>
	{
        /// <summary>
        /// If the event asks for the state BarcodeView already has, nothing happens. Null args skip
        /// that check, so the call acts as a plain toggle.
        /// </summary>
        private async Task TbContentScannerSubscriptionAsync(EventPattern<ShowHideEventArgs> ep)
        {
            if (ep?.EventArgs != null &&
                ((ep.EventArgs.Show && BarcodeView.IsVisible)||
                (!ep.EventArgs.Show && !BarcodeView.IsVisible)))
            {
                return;
            }

            // This flag is cleared only in the last animation callback, so toggles that arrive
            // mid-animation are dropped.
            if (isScannerOpenning)
            {
                return;
            }

            isScannerOpenning = true;

            if (isScannerBarVisible)
            {
                isScannerBarVisible = false;

                // Closing runs from 150 to 0. The margin shrinks first, then the row, and
                // BarcodeView is hidden only after the row has collapsed.
                var animationRow = new Animation((x) =>
                {
                    GridContentWeb.RowDefinitions[1].Height = new GridLength(x);
                }, 150, 0);

                var animationWebView = new Animation((x) =>
                {
                    // The top is x plus the saved margin, so closing ends at the pre-open value: a
                    // saved 40 goes from 190 back to 40.
                    WvContent.Margin = new Thickness(WvContent.Margin.Left, x + previousTopMarginWebView, WvContent.Margin.Right, WvContent.Margin.Bottom);
                }, 150, 0);

                animationWebView.Commit(this, "animationWebView", 16, 250, null, (x, y) =>
                {
                    animationRow.Commit(this, "animationRow", 16, 250, null, async (a, b) =>
                    {
                        await BarcodeView.Hide();
                        isScannerOpenning = false;
                    });
                });
            }
            else
            {
                isScannerBarVisible = true;
                // The top margin is saved before animating, so the 150 offset is added to the
                // original value and does not compound.
                previousTopMarginWebView = WvContent.Margin.Top;

                var animationRow = new Animation((x) =>
                {
                    GridContentWeb.RowDefinitions[1].Height = new GridLength(x);
                }, 0, 150);

                var animationWebView = new Animation((x) =>
                {
                    WvContent.Margin = new Thickness(WvContent.Margin.Left, x + previousTopMarginWebView, WvContent.Margin.Right, WvContent.Margin.Bottom);
                }, 0, 150);

                // Opening reverses the order: the bar is shown first, then the row grows, then the
                // margin follows.
                await BarcodeView.Show(WvContent);

                animationRow.Commit(this, "animationRow", 16, 250, null, (x, y) =>
                {
                    animationWebView.Commit(this, "animationWebView", 16, 250, null, (a, b) =>
                    {
                        isScannerOpenning = false;
                    });
                });
            }
        }

        private async void LoginRequested()
        {
            // The login grid is made visible before the fades so that its fade-in can be seen. The
            // web grid is hidden only after ManageModes has finished.
            GridContentLogin.IsVisible = true;
            await Task.WhenAll(GridContentLogin.FadeTo(1, 500), GridContentWeb.FadeTo(0, 250), GridContentLogin.TranslateTo(0, 0, 250), BarcodeView.Hide());

            await ManageModes();

            GridContentWeb.IsVisible = false;
            MenuView.IsNecessaryLoadMenu = true;
        }

        private void LoginError(string error)
        {
            // Clearing the loading state lets the user press the login button again.
            BtnDoLogin.IsLoading = false;
            LbError.Text = error;
        }

        private void ManageToolBarVisibility()
        {
            var isExternalUrl = WvContent.IsExternalUrl(((UrlWebViewSource)WvContent.Source).Url);

            if (isScannerBarVisible)
            {
                // With an external URL the margin clears row 0 plus the 150 bar: a row of 50 gives
                // a top of 200. Otherwise only the bar is cleared.
                WvContent.Margin = isExternalUrl ? new Thickness(0, GridContentWeb.RowDefinitions[0].Height.Value +150, 0, 0) : new Thickness(0, 150, 0, 0);
            }
            else
            {
                WvContent.Margin = isExternalUrl ? new Thickness(0, GridContentWeb.RowDefinitions[0].Height.Value, 0, 0) : new Thickness(0);
            }
        }

        private void WvContent_Navigating(WebNavigatingEventArgs e)
        {
            ShowToolBarActivityIndicator();

            // Navigating back to BASE_URL is treated as a return to the login screen.
            if (e.Url == WebViewBase.BASE_URL)
            {
                LoginRequested();
            }
        }

        private void MenuNavigationRequested(string id)
        {
            WvContent.ClickElement(id);

            HideMenu();

            // The logout element is clicked in the page first, and then the stored user is removed
            // from the view model.
            if (id == WebViewBase.LOGOUT_BUTTON_ID)
            {
                ViewModel.RemoveUser();
            }
        }

        private async void WvContent_OrderSelected(string url)
        {
            var result = await DisplayActionSheet(Strings.OrderActionsTitle, Strings.OrderActionsCancel, null,
                Strings.OrderActionsPdf, Strings.OrderActionsImages, Strings.OrderActionsMail, Strings.OrderActionsCsv);

            // Any choice other than cancel is mapped to an order action and run for the selected
            // order's url.
            if (result != Strings.OrderActionsCancel)
            {
                WvContent.ExecuteOrderAction(result.GetOrderAction(), url);
            }
        }

        private void ShowToolBarActivityIndicator()
        {
            // The toolbar disappears at once, while hiding it again is animated in
            // HideToolBarActivityIndicator.
            tbContent.Opacity = 0;
            tbContent.IsVisible = false;

            AiToolBar.Opacity = 1;
            AiToolBar.IsRunning = true;

            AiToolBar.IsVisible = true;
        }

        private async void HideToolBarActivityIndicator()
        {
            // The toolbar is made visible at opacity 0 and then crossfaded with the indicator
            // after 250 ms. The method is async void, so callers do not wait for it.
            tbContent.IsVisible = true;
            await Task.Delay(250);
            await Task.WhenAll(AiToolBar.FadeTo(0, 250), tbContent.FadeTo(1, 250));
            AiToolBar.IsVisible = false;
        }

        private void ShowWebViewActivityIndicator()
        {
            WvContent.Opacity = 0;

            AiWebView.Opacity = 1;
            AiWebView.IsRunning = true;

            AiWebView.IsVisible = true;
        }

        private async void HideWebViewActivityIndicator()
        {
            // This mirrors the toolbar version: the web view fades in as the indicator fades out.
            WvContent.IsVisible = true;
            await Task.Delay(250);
            await Task.WhenAll(AiWebView.FadeTo(0, 250), WvContent.FadeTo(1, 250));
            AiWebView.IsVisible = false;
        }

        private async Task<bool> RevisionApple()
        {
            // Outside iOS this is always false.
            if (Device.RuntimePlatform != Device.iOS)
            {
                return false;
            }

            try
            {
                // The selector matches id RevisionApple only when its versionb2bapp attribute
                // equals CommonKeys.RevisionAppleVersion. A blank result or an exception gives
                // false.
                var elementRevisionApple = await WvContent.EvaluateJavaScriptAsync($"document.querySelector('#RevisionApple[versionb2bapp=\"{CommonKeys.RevisionAppleVersion}\"]').id;");
                return !string.IsNullOrWhiteSpace(elementRevisionApple);
            }
            catch (Exception ex)
            {
                LogService.LogError(ex);
                return false;
            }
        }

        private void ImageClientLoadedSubscription(EventPattern<string> eventPattern)
        {
            // Skips 7 leading and 2 trailing characters: a 20-character string keeps indexes 7 to
            // 17. Strings shorter than 9 characters throw.
            var src = eventPattern.EventArgs.Substring(7, eventPattern.EventArgs.Length - 9);
            tbContent.UrlImageClient = src;
        }

        private async Task ManageModes()
        {
            // Waits one second and runs the User id query, discarding its result, before checking
            // the mode buttons.
            await Task.Delay(1000);
            await WvContent.EvaluateJavaScriptAsync($"document.getElementById('User').id;");

            BtnGoToAdmin.IsVisible = await ExistsElement("Admin");
            BtnGoToAgent.IsVisible = await ExistsElement("Agent");
            BtnGoToGeneratePassword.IsVisible = await ExistsElement("GenerarContrasenya");

            var isRevisionApple = await RevisionApple();
            // Register is shown if the page has Registro or the revision check passes, while
            // NoCliente depends on the revision check alone.
            BtnGoRegister.IsVisible = await ExistsElement("Registro") || isRevisionApple;
            BtnGoNoCliente.IsVisible = isRevisionApple;
        }

        private async Task<bool> ExistsElement(string id)
        {
            try
            {
                var element = await WvContent.EvaluateJavaScriptAsync($"document.getElementById('{id}').id;");
                return !string.IsNullOrWhiteSpace(element);
            }
            catch (Exception ex)
            {
                LogService.LogError(ex);
                return false;
            }
        }

        private void ChangeColorsStyle(Color color)
        {
            if (ViewModel.LoginMode == LoginMode.User)
            {
                BtnDoLogin.BackgroundColor = color;
                EnUser.BorderColor = color;
                EnPass.BorderColor = color;
            }
            else
            {
                // Inverts each channel. The 0–1 component is scaled to 0–255 and rounded, then
                // complemented, and the byte cast keeps the low 8 bits, giving 255 minus the
                // value: 0.2 becomes 51, which becomes 204.
                var alternativeColor = Color.FromRgb((byte)~((int)Math.Round(color.R * 255)),
                                                     (byte)~((int)Math.Round(color.G * 255)),
                                                     (byte)~((int)Math.Round(color.B * 255)));

                BtnDoLogin.BackgroundColor = alternativeColor;
                EnUser.BorderColor = alternativeColor;
                EnPass.BorderColor = alternativeColor;
            }
        }

        private void ImageLoginLoadedSubscription(EventPattern<string> eventPattern)
        {
            var src = eventPattern.EventArgs.Substring(7, eventPattern.EventArgs.Length - 9);
            // The stripped path is appended to CommonKeys.BaseUrl to form an absolute URI.
            loginImageUri = new Uri(CommonKeys.BaseUrl + src);

            switch(ViewModel.LoginMode)
            {
                case LoginMode.Admin:
                case LoginMode.Agent:
                    // The invert transformation is added only when the list is empty, so repeated
                    // loads do not stack it.
                    if (!ImgLoginLogo.Transformations.Any())
                    {
                        ImgLoginLogo.Transformations.Add(new FFImageLoading.Transformations.ColorSpaceTransformation(FFImageLoading.Transformations.FFColorMatrix.InvertColorMatrix));
                    }

                    ImgLoginLogo.Source = ImageSource.FromUri(loginImageUri);
                    break;

                default:
                    // Other modes drop any inversion and show the bundled logo, which UWP loads
                    // from its Assets folder.
                    ImgLoginLogo.Transformations.Clear();
                    ImgLoginLogo.Source = ImageSource.FromFile(Device.RuntimePlatform != Device.UWP ? "logo.png" : "Assets/logo.png");
                    break;
            }
        }
    }
}
