using Android.Webkit;
using Xamarin.Forms.Platform.Android;

namespace Calsafen.B2B.Droid.CustomRenderers
{
    /// <summary>
    /// Keeps the Forms navigation events flowing and lets the IUrlManager take the URLs that leave
    /// the app.
    /// </summary>
    public class WebViewBaseClient : FormsWebViewClient
    {
        private readonly IUrlManager urlManager;

        public WebViewBaseClient(WebViewRenderer renderer, Xamarin.Forms.WebView element, IUrlManager urlManager) : base(renderer)
        {
            this.urlManager = urlManager;
        }

        public override bool ShouldOverrideUrlLoading(WebView view, IWebResourceRequest request)
        {
            // A URL that the manager handles outside the app never loads here.
            if (!urlManager.ManageUrl(request.Url.ToString()))
            {
                return true;
            }

            return base.ShouldOverrideUrlLoading(view, request);
        }
    }
}
