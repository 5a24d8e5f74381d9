/*
 * Chrome client for the custom web view renderer. It turns page load progress into the Forms
 * element's IsBusy flag. It answers each request for a new window with an unshown web view whose
 * client passes every URL to the renderer as IUrlManager. A URL the manager accepts loads in the
 * renderer's own web view, so the new window itself never shows a page.
 */
using Android.OS;
using Android.Webkit;
using Calsafen.B2B.Controls;
using Xamarin.Forms.Platform.Android;

namespace Calsafen.B2B.Droid.CustomRenderers
{
    /// <summary>
    /// Load progress drives WebViewBase.IsBusy; a new window goes through the renderer's
    /// IUrlManager and, when it stays in the app, loads in the same web view.
    /// </summary>
    public class ChromeWebViewBase : FormsWebChromeClient
    {
        private readonly WebViewBaseRenderer renderer;

        public ChromeWebViewBase(WebViewBaseRenderer renderer)
        {
            this.renderer = renderer;
        }

        public override void OnProgressChanged(WebView view, int newProgress)
        {
            base.OnProgressChanged(view, newProgress);

            if (renderer.Element is WebViewBase webViewBase)
            {
                // Busy for any progress from 0 to 99; e.g. 60 gives true, 100 gives false.
                webViewBase.IsBusy = newProgress < 100;
            }
        }

        public override bool OnCreateWindow(WebView view, bool isDialog, bool isUserGesture, Message resultMsg)
        {
            // This view is never put on screen; it only receives the window's first navigation.
            var window = new WebView(view.Context);
            window.SetWebViewClient(new NewWindowClient(renderer));

            ((WebView.WebViewTransport)resultMsg.Obj).WebView = window;
            // Sending the filled transport hands the new view back to WebView; returning true
            // reports that a window was made.
            resultMsg.SendToTarget();
            return true;
        }

        private class NewWindowClient : WebViewClient
        {
            private readonly IUrlManager urlManager;

            public NewWindowClient(IUrlManager urlManager)
            {
                this.urlManager = urlManager;
            }

            public override bool ShouldOverrideUrlLoading(WebView view, IWebResourceRequest request)
            {
                var url = request.Url.ToString();
                if (urlManager.ManageUrl(url))
                {
                    urlManager.AndroidWebView.LoadUrl(url);
                }
                // True blocks every load in the new window, whether or not the manager took the
                // URL.
                return true;
            }
        }
    }
}
