/*
 * Exposes methods to JavaScript running in an Android WebView, so page script can send data and
 * requests back to the shared WebViewBase control. Most calls pass their string argument straight
 * to a matching WebViewBase callback. OpenUri opens a link outside the page, and Print sends the
 * WebView's current content to the Android print service. The object holds references to both the
 * shared control and the native WebView it was created for.
 */
using Calsafen.B2B.Controls;
using System;
using Android.Webkit;
using Android.Print;
using Xamarin.Essentials;

namespace Calsafen.B2B.Droid.CustomRenderers
{
    public class WebViewBaseJavascriptInterface : Java.Lang.Object
    {
        private WebViewBase webViewBase;
        private WebView androidWebView;

        public WebViewBaseJavascriptInterface(WebViewBase webViewBase, WebView androidWebView)
        {
            this.webViewBase = webViewBase;
            this.androidWebView = androidWebView;
        }

        /// <summary>
        /// JavascriptInterface together with Export makes the method callable from page script
        /// under the exported name.
        /// </summary>
        [JavascriptInterface]
        [Java.Interop.Export("FillMenu")]
        public void FillMenu(string data)
        {
            webViewBase.OnMenuLoaded(data);
        }

        [JavascriptInterface]
        [Java.Interop.Export("SelectOrder")]
        public void SelectOrder(string url)
        {
            // The page passes a path relative to the site, and the BASE_URL prefix makes it
            // absolute: "orders/7" becomes BASE_URL followed by "orders/7".
            webViewBase.OnOrderSelected(WebViewBase.BASE_URL + url);
        }

        [JavascriptInterface]
        [Java.Interop.Export("OpenUri")]
        public void OpenUri(string url)
        {
            // new Uri throws UriFormatException for a relative or malformed string, so the page
            // must pass an absolute address.
            Xamarin.Forms.Device.OpenUri(new Uri(url));
        }

        [JavascriptInterface]
        [Java.Interop.Export("Print")]
        public void Print(string param)
        {
            // JavaScript interface calls arrive on a WebView background thread, so printing is
            // moved onto the UI thread.
            Xamarin.Forms.Device.BeginInvokeOnMainThread(() => {
                PrintManager printManager = (PrintManager)ActivityProvider.CurrentActivity.GetSystemService(Android.Content.Context.PrintService);
                // The app's package name plus " Document" names the print job the system shows.
                string jobName = $"{AppInfo.PackageName} Document";
                PrintDocumentAdapter printAdapter = androidWebView.CreatePrintDocumentAdapter(jobName);
                // Default print attributes leave page size and other options to the system print
                // dialog.
                printManager.Print(jobName, printAdapter, new PrintAttributes.Builder().Build());
            });
        }

        [JavascriptInterface]
        [Java.Interop.Export("LoadUserId")]
        public void LoadUserId(string userId)
        {
            webViewBase.OnUserIdLoaded(userId);
        }

        [JavascriptInterface]
        [Java.Interop.Export("LoadColorLoginButton")]
        public void LoadColorLoginButton(string color)
        {
            webViewBase.OnColorLoginButtonLoaded(color);
        }

        [JavascriptInterface]
        [Java.Interop.Export("LoadImageLogin")]
        public void LoadImageLogin(string image)
        {
            webViewBase.OnImageLoginLoaded(image);
        }

        [JavascriptInterface]
        [Java.Interop.Export("LoadImageClient")]
        public void LoadImageClient(string image)
        {
            webViewBase.OnImageClientLoaded(image);
        }
    }
}
