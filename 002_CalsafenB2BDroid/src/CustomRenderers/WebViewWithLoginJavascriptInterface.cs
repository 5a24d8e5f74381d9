/*
 * Bridges the page to a WebViewWithLogin element: page scripts call LoginError on this object, and
 * it passes the string it receives straight to the element's LoginResult.
 */
using Calsafen.B2B.Controls;
using System;
using Android.Webkit;

namespace Calsafen.B2B.Droid.CustomRenderers
{
    public class WebViewWithLoginJavascriptInterface : Java.Lang.Object
    {
        private WebViewWithLogin loginWebView;

        public WebViewWithLoginJavascriptInterface(WebViewWithLogin loginWebView)
        {
            this.loginWebView = loginWebView;
        }

        [JavascriptInterface]
        [Java.Interop.Export("LoginError")]
        public void LoginError(string data)
        {
            loginWebView.LoginResult(data);
        }
    }
}
