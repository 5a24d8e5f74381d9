/*
 * Renders WebViewBase on Android with a configured native WebView and connects the shared
 * element's action delegates to methods here that run JavaScript in the current page by passing
 * javascript: URLs to LoadUrl. CreateNativeControl registers a JavaScript object named Base so
 * page scripts can call back into the app. OnElementChanged hands the element its delegates and
 * subscribes to Navigated, and Dispose clears both. After each successful navigation the renderer
 * replaces window.print and, on order pages, injects the order-processing script. ManageUrl,
 * exposed through IUrlManager, decides which links leave the WebView, using the openExternalUrl
 * flag that ExecuteOrderAction sets.
 */
using Android.Content;
using Android.Webkit;
using Calsafen.B2B.Controls;
using Calsafen.B2B.Helper;
using Calsafen.B2B.Model;
using System.ComponentModel;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;

[assembly: ExportRenderer(typeof(WebViewBase), typeof(Calsafen.B2B.Droid.CustomRenderers.WebViewBaseRenderer))]

namespace Calsafen.B2B.Droid.CustomRenderers
{
    public class WebViewBaseRenderer : WebViewRenderer, IUrlManager
    {
        /// <summary>
        /// Set by ExecuteOrderAction just before it runs a script, so the next external or action
        /// URL reaching ManageUrl is opened even on the orders page; ManageUrl clears it on the
        /// first such URL.
        /// </summary>
        private bool openExternalUrl = false;

        public Android.Webkit.WebView AndroidWebView => Control;

        public WebViewBaseRenderer(Context context) : base(context)
        {
        }

        protected override WebViewClient GetWebViewClient()
        {
            // The client receives this renderer, which also implements IUrlManager, alongside the
            // element.
            return new WebViewBaseClient(this, Element, this);
        }

        protected override FormsWebChromeClient GetFormsWebChromeClient()
        {
            return new ChromeWebViewBase(this);
        }

        protected override void Dispose(bool disposing)
        {
            // Undone before base.Dispose, which releases the control and the element.
            if (disposing && Control != null)
            {
                // Removes the bridge added in CreateNativeControl, whose object was built around
                // the element.
                Control.RemoveJavascriptInterface("Base");

                ((WebViewBase)(Element)).LoadMenu = null;
                ((WebViewBase)(Element)).ClickElement = null;
                ((WebViewBase)(Element)).ExecuteOrderAction = null;
                ((WebViewBase)(Element)).LoadUserId = null;
                ((WebViewBase)(Element)).LoadColorLoginButton = null;
                ((WebViewBase)(Element)).LoadImageLogin = null;
                ((WebViewBase)(Element)).LoadImageClient = null;

                // Mirrors the subscription made in OnElementChanged.
                Element.Navigated -= Element_Navigated;
            }
            base.Dispose(disposing);
        }

        protected override Android.Webkit.WebView CreateNativeControl()
        {
            var webView = base.CreateNativeControl();
            webView.SetLayerType(Android.Views.LayerType.Hardware, null);
            // With NoCache each page load goes to the network instead of the HTTP cache.
            webView.Settings.CacheMode = CacheModes.NoCache;
            webView.Settings.SetRenderPriority(WebSettings.RenderPriority.High);
            webView.Settings.JavaScriptEnabled = true;
            webView.Settings.JavaScriptCanOpenWindowsAutomatically = true;
            // File access is allowed, but pages loaded from file URLs may not read other files or
            // other origins.
            webView.Settings.AllowFileAccessFromFileURLs = false;
            webView.Settings.AllowFileAccess = true;
            webView.Settings.AllowUniversalAccessFromFileURLs = false;
            webView.Settings.UseWideViewPort = true;
            webView.Settings.MixedContentMode = MixedContentHandling.CompatibilityMode;
            // Together with JavaScriptCanOpenWindowsAutomatically, this lets page scripts request
            // new windows, which reach the chrome client from GetFormsWebChromeClient.
            webView.Settings.SetSupportMultipleWindows(true);
            webView.Settings.LoadWithOverviewMode = true;

            webView.SetDownloadListener(new WebViewBaseDownloadListener(this));

            // The object gets the element at creation time, so page calls to Base reach that
            // element. Every injected script below calls back through this name, and Dispose
            // removes it.
            webView.AddJavascriptInterface(new WebViewBaseJavascriptInterface(Element as WebViewBase, webView), "Base");

            return webView;
        }

        protected override void OnElementChanged(ElementChangedEventArgs<Xamarin.Forms.WebView> e)
        {
            base.OnElementChanged(e);

            // Clears the old element's delegates so it no longer drives this renderer's control.
            if (e.OldElement != null)
            {
                ((WebViewBase)e.OldElement).LoadMenu = null;
                ((WebViewBase)e.OldElement).ClickElement = null;
                ((WebViewBase)e.OldElement).ExecuteOrderAction = null;
                ((WebViewBase)e.OldElement).LoadColorLoginButton = null;
                ((WebViewBase)e.OldElement).LoadUserId = null;
                ((WebViewBase)e.OldElement).LoadImageLogin = null;
                ((WebViewBase)e.OldElement).LoadImageClient = null;

                e.OldElement.Navigated -= Element_Navigated;
            }

            // Each delegate points at a private method here that builds a script and runs it with
            // LoadUrl.
            if (e.NewElement != null)
            {
                ((WebViewBase)e.NewElement).LoadMenu = LoadMenu;
                ((WebViewBase)e.NewElement).ClickElement = ClickElement;
                ((WebViewBase)e.NewElement).ExecuteOrderAction = ExecuteOrderAction;
                ((WebViewBase)e.NewElement).LoadUserId = LoadUserId;
                ((WebViewBase)e.NewElement).LoadColorLoginButton = LoadColorLoginButton;
                ((WebViewBase)e.NewElement).LoadImageLogin = LoadImageLogin;
                ((WebViewBase)e.NewElement).LoadImageClient = LoadImageClient;
                e.NewElement.Navigated += Element_Navigated;
            }
        }

        protected override void OnElementPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // When Source is set to the URL the control already shows, the change is swallowed so
            // the page is not reloaded. For example, Source set to ORDERS_URL while Control.Url is
            // ORDERS_URL returns early, while any other property or a different URL goes to the
            // base handler.
            if (e.PropertyName == Xamarin.Forms.WebView.SourceProperty.PropertyName)
            {
                if (Element?.Source != null)
                {
                    if ((Element.Source as UrlWebViewSource)?.Url != null)
                    {
                        if ((Element.Source as UrlWebViewSource)?.Url == Control.Url)
                        {
                            return;
                        }
                    }
                }
            }

            base.OnElementPropertyChanged(sender, e);
        }

        /// <summary>
        /// Returns true for blank URLs and for URLs that are neither external nor action URLs.
        /// External and action URLs return false and are opened with Device.OpenUri. The exception
        /// is while the element's source is ORDERS_URL and openExternalUrl is false, when they are
        /// dropped. For example, on the orders page a tapped mail link is ignored, but after
        /// ExecuteOrderAction(Mail) it opens once.
        /// </summary>
        public bool ManageUrl(string url)
        {
            if (string.IsNullOrWhiteSpace(url))
            {
                return true;
            }

            if (((WebViewBase)Element).IsExternalUrl(url) || ((WebViewBase)Element).IsActionUrl(url))
            {
                if ((Element.Source as UrlWebViewSource)?.Url != WebViewBase.ORDERS_URL || openExternalUrl)
                {
                    Device.OpenUri(new System.Uri(url));
                }
                // Reset on every external or action URL, opened or not, so one order action lets
                // exactly one URL out.
                openExternalUrl = false;
                return false;
            }

            return true;
        }

        private void Element_Navigated(object sender, WebNavigatedEventArgs e)
        {
            // Failed or cancelled navigations inject nothing.
            if (e.Result != WebNavigationResult.Success) { return; }
            // Order pages are the exact ORDERS_URL or any URL starting with SPECIFIC_ORDER_URL;
            // the null check guards StartsWith.
            if (e.Url == WebViewBase.ORDERS_URL || e.Url != null && e.Url.StartsWith(WebViewBase.SPECIFIC_ORDER_URL))
            {
                ProcessOrdersPage();
            }

            // Runs on every successful page, because each new page gets a fresh window object with
            // the native print.
            ProcessPrintAction();
        }

        private void ProcessOrdersPage()
        {
            // The javascript: prefix makes LoadUrl run the helper's script in the current page
            // instead of navigating; the callback text calls back through the Base bridge.
            var script = $"javascript: {JavascriptHelper.GetProcessOrdersPageScript("Base.SelectOrder(newSRC);")}";
            Control.LoadUrl(script);
        }

        private void ProcessPrintAction()
        {
            // Page calls to window.print() are redirected to Base.Print with an empty argument.
            var script = $"javascript: window.print = function() " + "{ Base.Print(''); }";
            Control.LoadUrl(script);
        }

        private void LoadMenu()
        {
            var script = $"javascript: {JavascriptHelper.GetLoadMenuScript("Base.FillMenu(menu);")}";
            Control.LoadUrl(script);
        }

        private void ClickElement(string elementId)
        {
            // elementId is placed as is inside a single-quoted JavaScript string.
            var script = $"javascript: document.getElementById('{elementId}').click();";
            Control.LoadUrl(script);
        }

        /// <summary>
        /// Pdf opens pdfUrl directly. Images, Mail and Csv run a script that clicks or reads a
        /// fixed element of the order page, and any other action does nothing.
        /// </summary>
        void ExecuteOrderAction(OrderActions action, string pdfUrl)
        {
            var script = string.Empty;

            switch (action)
            {
                case OrderActions.Pdf:
                    // Opened here, so no page script runs and no external link is let through.
                    Device.OpenUri(new System.Uri(pdfUrl));
                    return;
                case OrderActions.Images:
                    script = "javascript: document.getElementById('ImagesPDF').click();";
                    break;
                case OrderActions.Mail:
                    // Mail reads the href of EmailPDF and passes it to Base.OpenUri instead of
                    // clicking the link.
                    script = "javascript: Base.OpenUri(document.getElementById('EmailPDF').attributes['href'].value)";
                    break;
                case OrderActions.Csv:
                    script = "javascript: document.getElementById('DescargarCSV').click();";
                    break;
                default:
                    return;
            }

            // Set before the script runs so the URL it produces passes ManageUrl's orders-page
            // check.
            openExternalUrl = true;
            Control.LoadUrl(script);
        }

        private void LoadUserId()
        {
            var script = $"javascript: {JavascriptHelper.GetLoadUserIdScript("Base.LoadUserId(userId);")}";
            Control.LoadUrl(script);
        }

        private void LoadColorLoginButton(string iteration)
        {
            // iteration is handed on to the helper unchanged.
            var script = $"javascript: {JavascriptHelper.GetButtonLoginColor("Base.LoadColorLoginButton(colorLogin);", iteration)} ";
            Control.LoadUrl(script);
        }

        private void LoadImageLogin()
        {
            var script = $"javascript: {JavascriptHelper.GetLoginImage("Base.LoadImageLogin(image);")} ";
            Control.LoadUrl(script);
        }

        private void LoadImageClient()
        {
            var script = $"javascript: {JavascriptHelper.GetLoginImageClient("Base.LoadImageClient(image);")} ";
            Control.LoadUrl(script);
        }
    }

    /// <summary>
    /// Implemented by WebViewBaseRenderer; exposes its native WebView and its ManageUrl decision.
    /// </summary>
    public interface IUrlManager
    {
        Android.Webkit.WebView AndroidWebView { get; }
        bool ManageUrl(string url);
    }
}
