/*
 * Extends the WebViewBase renderer for the login page by adding a second JavaScript object named
 * Login, giving the element a DoLogin delegate and listening to navigation. DoLogin runs a
 * helper-built login script whose error text comes back through Login.LoginError to the element's
 * LoginResult. Any navigation away from BASE_URL also reports a null result. Base-class setup runs
 * first in each override, and Dispose clears this class's hooks before the base clears its own.
 */
using Android.Content;
using Android.Webkit;
using Calsafen.B2B.Controls;
using Calsafen.B2B.Features.Main;
using Calsafen.B2B.Helper;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;

[assembly: ExportRenderer(typeof(WebViewWithLogin), typeof(Calsafen.B2B.Droid.CustomRenderers.WebViewWithLoginRenderer))]

namespace Calsafen.B2B.Droid.CustomRenderers
{
    public class WebViewWithLoginRenderer : WebViewBaseRenderer
    {
        public WebViewWithLoginRenderer(Context context) : base(context)
        {
        }

        protected override Android.Webkit.WebView CreateNativeControl()
        {
            var webView = base.CreateNativeControl();
            // Added after the base control exists, so page scripts can reach both the Base and
            // Login objects.
            webView.AddJavascriptInterface(new WebViewWithLoginJavascriptInterface(Element as WebViewWithLogin), "Login");
            return webView;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && Control != null)
            {
                Control.RemoveJavascriptInterface("Login");

                ((WebViewWithLogin)(Element)).DoLogin = null;

                // This handler is a separate private method from the base one, so each class
                // unsubscribes its own.
                Element.Navigated -= Element_Navigated;
            }
            base.Dispose(disposing);
        }

        protected override void OnElementChanged(ElementChangedEventArgs<Xamarin.Forms.WebView> e)
        {
            base.OnElementChanged(e);

            if (e.OldElement != null)
            {
                ((WebViewWithLogin)(e.OldElement)).DoLogin = null;
                e.OldElement.Navigated -= Element_Navigated;
            }

            if (e.NewElement != null)
            {
                ((WebViewWithLogin)e.NewElement).DoLogin = DoLogin;
                e.NewElement.Navigated += Element_Navigated;
            }
        }

        /// <summary>
        /// Runs on every navigation, whatever its result. Reaching BASE_URL tells the element the
        /// login page is ready, and any other URL, null included, is reported as LoginResult(null).
        /// </summary>
        private void Element_Navigated(object sender, WebNavigatedEventArgs e)
        {
            if (e.Url == WebViewBase.BASE_URL)
            {
                ((WebViewWithLogin)(Element)).OnBaseUrlLoaded();
            }

            if (e.Url != WebViewBase.BASE_URL)
            {
                ((WebViewWithLogin)(Element)).LoginResult(null);
            }
        }

        void DoLogin(LoginMode mode, string user, string password)
        {
            // The callback reads the innerHTML of the element with id error and returns it through
            // the Login bridge.
            var script = $"javascript: {JavascriptHelper.GetDoLoginScript(mode, user, password, "Login.LoginError(document.getElementById('error').innerHTML);")}";
            Control.LoadUrl(script);
        }
    }
}
