/*
 * Download listener for the renderer's web view. Each download the page starts becomes a
 * DownloadManager request that carries the page's cookies and user agent and saves into the public
 * Downloads folder, under a name guessed from the URL, content disposition and MIME type. The
 * element's IsDownloadingFiles is set before the request is enqueued on a worker thread. It is
 * cleared on the main thread once Enqueue returns or fails, and a failure is logged.
 */
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.Webkit;
using Calsafen.B2B.Controls;
using Calsafen.B2B.Services.CustomLog;
using Calsafen.B2B.Services.Dependency;

namespace Calsafen.B2B.Droid.CustomRenderers
{
    /// <summary>
    /// Hands the page's downloads to Android's DownloadManager; WebViewBase.IsDownloadingFiles is
    /// on while one runs.
    /// </summary>
    public class WebViewBaseDownloadListener : Java.Lang.Object, IDownloadListener
    {
        private readonly WebViewBaseRenderer renderer;

        public WebViewBaseDownloadListener(WebViewBaseRenderer renderer)
        {
            this.renderer = renderer;
        }

        public void OnDownloadStart(string url, string userAgent, string contentDisposition, string mimetype, long contentLength)
        {
            var webViewBase = (WebViewBase)renderer.Element;

            var request = new DownloadManager.Request(Android.Net.Uri.Parse(url));
            request.SetMimeType(mimetype);
            // The request goes out apart from the web view, so the page's cookies for this URL are
            // copied in to be sent with it.
            request.AddRequestHeader("cookie", CookieManager.Instance.GetCookie(url));
            request.AddRequestHeader("User-Agent", userAgent);
            request.SetNotificationVisibility(DownloadVisibility.VisibleNotifyCompleted);
            request.SetDestinationInExternalPublicDir(Android.OS.Environment.DirectoryDownloads, URLUtil.GuessFileName(url, contentDisposition, mimetype));

            var downloadManager = (DownloadManager)renderer.Context.GetSystemService(Context.DownloadService);

            // Set on the calling thread before the task starts, so the flag is on before the
            // continuation can clear it.
            webViewBase.IsDownloadingFiles = true;
            Task.Run(() => downloadManager.Enqueue(request)).ContinueWith(download =>
            {
                if (download.IsFaulted)
                {
                    // GetBaseException unwraps the AggregateException that a faulted task carries.
                    CustomDependencyService.Instance.Get<ILogService>().LogError(download.Exception.GetBaseException());
                }
                // The continuation runs on a pool thread, so the bindable property is reset
                // through the main thread.
                Xamarin.Forms.Device.BeginInvokeOnMainThread(() => webViewBase.IsDownloadingFiles = false);
            });
        }
    }
}
