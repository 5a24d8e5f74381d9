// Stand-in for Android.Webkit: the WebView is a headless Debian Chromium page driven through
// PuppeteerSharp. LoadUrl (also javascript: URLs), EvaluateJavascript, AddJavascriptInterface
// (the [Export] methods become Name.Method(...) in the page), the client, chrome client and
// download listener callbacks (on the main thread) and the back history work as on Android.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Android.Content;
using Android.OS;
using PuppeteerSharp;

namespace Android.Webkit
{
    [AttributeUsage(AttributeTargets.Method)]
    public class JavascriptInterfaceAttribute : Attribute
    {
    }

    public enum CacheModes { Default = -1, NoCache = 2 }

    public enum MixedContentHandling { AlwaysAllow = 0, NeverAllow = 1, CompatibilityMode = 2 }

    public enum ClientError { Unknown = -1, HostLookup = -2, Connect = -6, Timeout = -8 }

    public class WebSettings : Java.Lang.Object
    {
        public enum RenderPriority { Normal, High, Low }

        public CacheModes CacheMode { get; set; }
        public bool JavaScriptEnabled { get; set; }
        public bool JavaScriptCanOpenWindowsAutomatically { get; set; }
        public bool AllowFileAccessFromFileURLs { get; set; }
        public bool AllowFileAccess { get; set; }
        public bool AllowUniversalAccessFromFileURLs { get; set; }
        public bool UseWideViewPort { get; set; }
        public bool LoadWithOverviewMode { get; set; }
        public bool DomStorageEnabled { get; set; }
        public MixedContentHandling MixedContentMode { get; set; }
        public bool SupportMultipleWindows { get; private set; }
        /// <summary>
        /// Of these settings, this stub reads only UserAgentString, and only once when the page
        /// opens, plus SupportMultipleWindows; Android applies each of them.
        /// </summary>
        public string UserAgentString { get; set; } = "Mozilla/5.0 (Linux; Android 10) AppleWebKit/537.36 (KHTML, like Gecko) Chrome Mobile Safari/537.36";

        public void SetRenderPriority(RenderPriority priority)
        {
        }

        public void SetSupportMultipleWindows(bool support) => SupportMultipleWindows = support;
    }

    public interface IWebResourceRequest
    {
        Android.Net.Uri Url { get; }
        bool IsForMainFrame { get; }
        bool HasGesture { get; }
        string Method { get; }
    }

    class WebResourceRequest : Java.Lang.Object, IWebResourceRequest
    {
        public WebResourceRequest(string url, string method = "GET")
        {
            Url = Android.Net.Uri.Parse(url);
            Method = method;
        }

        public Android.Net.Uri Url { get; }
        /// <summary>
        /// Both values are fixed at true here, whereas Android reports the actual frame and whether
        /// a user gesture started the request.
        /// </summary>
        public bool IsForMainFrame => true;
        public bool HasGesture => true;
        public string Method { get; }
    }

    public class WebResourceError : Java.Lang.Object
    {
        public WebResourceError(ClientError errorCode, string description)
        {
            ErrorCode = errorCode;
            Description = description;
        }

        public ClientError ErrorCode { get; }
        public string Description { get; }
    }

    public interface IValueCallback
    {
        void OnReceiveValue(Java.Lang.Object value);
    }

    public interface IDownloadListener
    {
        void OnDownloadStart(string url, string userAgent, string contentDisposition, string mimetype, long contentLength);
    }

    public class WebViewClient : Java.Lang.Object
    {
        public virtual bool ShouldOverrideUrlLoading(WebView view, IWebResourceRequest request) => false;
        public virtual void OnPageStarted(WebView view, string url, Android.Graphics.Bitmap favicon) { }
        public virtual void OnPageFinished(WebView view, string url) { }
        public virtual void OnReceivedError(WebView view, IWebResourceRequest request, WebResourceError error) { }
    }

    public class WebChromeClient : Java.Lang.Object
    {
        public virtual void OnProgressChanged(WebView view, int newProgress) { }
        public virtual bool OnCreateWindow(WebView view, bool isDialog, bool isUserGesture, Message resultMsg) => false;
    }

    public static class URLUtil
    {
        /// <summary>
        /// The mime type is ignored here; Android uses it to pick the file extension.
        /// </summary>
        public static string GuessFileName(string url, string contentDisposition, string mimeType)
        {
            var marker = "filename=";
            var at = contentDisposition?.IndexOf(marker, StringComparison.OrdinalIgnoreCase) ?? -1;
            if (at >= 0) return contentDisposition.Substring(at + marker.Length).Split(';')[0].Trim('"', ' ');
            var name = new Uri(url).Segments.LastOrDefault()?.Trim('/');
            return string.IsNullOrEmpty(name) ? "downloadfile.bin" : name;
        }
    }

    public class CookieManager : Java.Lang.Object
    {
        public static CookieManager Instance { get; } = new CookieManager();

        /// <summary>
        /// Reads the cookies from the first web view whose page is open, or gives null when no page
        /// is open.
        /// </summary>
        public string GetCookie(string url) => WebView.Cookies(url);
    }

    public class WebView : Android.Views.View
    {
        public const string ChromiumPath = "/usr/lib/chromium/chromium";

        const string EvalFunction = "s => { try { var r = (0, eval)(s); return r === undefined ? 'null' : JSON.stringify(r); } catch (e) { return 'null'; } }";

        static IBrowser browser;
        static readonly SemaphoreSlim launchGate = new SemaphoreSlim(1, 1);
        static readonly List<WebView> all = new List<WebView>();
        static int busy;

        Task ready;
        readonly ConcurrentDictionary<string, Java.Lang.Object> interfaces = new ConcurrentDictionary<string, Java.Lang.Object>();
        readonly HashSet<string> ignoredFailures = new HashSet<string>();
        WebViewClient client = new WebViewClient();
        WebChromeClient chromeClient = new WebChromeClient();
        IDownloadListener downloadListener;
        IPage page;
        ICDPSession session;
        volatile string pendingLoad;
        volatile bool stopRequested;
        bool canGoBack, canGoForward;

        public WebView(Context context) : base(context)
        {
            lock (all) all.Add(this);
        }

        /// <summary>The page behind this view, opened on first use.</summary>
        Task Ready
        {
            get
            {
                lock (all) return ready ??= Track(InitAsync);
            }
        }

        public static bool Offline { get; private set; }

        /// <summary>True while a page operation or a request of any web view is under way.</summary>
        public static bool Busy => Volatile.Read(ref busy) > 0;

        public WebSettings Settings { get; } = new WebSettings();

        public string Url { get; private set; }

        public static async Task SetNetworkAsync(bool on)
        {
            Offline = !on;
            WebView[] views;
            lock (all) views = all.ToArray();
            foreach (var view in views)
            {
                if (view.ready == null) continue;
                await view.ready;
                await view.page.SetOfflineModeAsync(Offline);
            }
        }

        public static async Task CloseAllAsync()
        {
            WebView[] views;
            lock (all)
            {
                views = all.ToArray();
                all.Clear();
            }
            foreach (var view in views.Where(v => v.ready != null))
            {
                try { await view.ready; }
                catch (Exception) { }
            }
            await launchGate.WaitAsync();
            try
            {
                if (browser != null) await browser.CloseAsync();
                browser = null;
            }
            finally
            {
                launchGate.Release();
            }
        }

        internal static string Cookies(string url)
        {
            WebView view;
            lock (all) view = all.FirstOrDefault(v => v.page != null);
            if (view == null) return null;
            var cookies = Task.Run(() => view.page.GetCookiesAsync(url)).GetAwaiter().GetResult();
            return string.Join("; ", cookies.Select(c => c.Name + "=" + c.Value));
        }

        /// <summary>A finger on the page: taps the element that the CSS selector finds.</summary>
        public Task TouchAsync(string selector) => Track(async () =>
        {
            await Ready;
            await page.ClickAsync(selector);
        });

        /// <summary>What the page shows: its address and visible text.</summary>
        public async Task<string> DescribeAsync()
        {
            await Ready;
            try
            {
                var text = await page.EvaluateExpressionAsync<string>("document.body ? document.body.innerText : ''");
                return page.Url + "\n" + text;
            }
            catch (Exception e)
            {
                return page.Url + "\n(" + e.Message + ")";
            }
        }

        public void SetWebViewClient(WebViewClient webViewClient) => client = webViewClient ?? new WebViewClient();

        public void SetWebChromeClient(WebChromeClient webChromeClient) => chromeClient = webChromeClient ?? new WebChromeClient();

        public void SetDownloadListener(IDownloadListener listener) => downloadListener = listener;

        public bool CanGoBack() => canGoBack;

        public bool CanGoForward() => canGoForward;

        /// <summary>
        /// Only a call made during OnPageStarted aborts the load, because the flag is cleared just
        /// before that callback; Android's StopLoading stops whatever load is in progress.
        /// </summary>
        public void StopLoading() => stopRequested = true;

        public void LoadUrl(string url)
        {
            if (url.StartsWith("javascript:", StringComparison.OrdinalIgnoreCase))
            {
                var script = url.Substring("javascript:".Length);
                _ = Track(async () =>
                {
                    await Ready;
                    try { await page.EvaluateFunctionAsync(EvalFunction, script); }
                    catch (Exception) { }
                });
                return;
            }

            Url = url;
            pendingLoad = url;
            _ = Track(async () =>
            {
                await Ready;
                try { await page.GoToAsync(url, new NavigationOptions { Timeout = 30000 }); }
                catch (Exception) { }
            });
        }

        /// <summary>
        /// Only the data is used here; Android also resolves relative URLs against baseUrl and
        /// honours the mime type, the encoding and the history URL.
        /// </summary>
        public void LoadDataWithBaseURL(string baseUrl, string data, string mimeType, string encoding, string historyUrl)
        {
            _ = Track(async () =>
            {
                await Ready;
                try { await page.SetContentAsync(data ?? string.Empty); }
                catch (Exception) { }
            });
        }

        public void EvaluateJavascript(string script, IValueCallback resultCallback)
        {
            _ = Track(async () =>
            {
                await Ready;
                string result;
                try { result = await page.EvaluateFunctionAsync<string>(EvalFunction, script); }
                catch (Exception) { result = "null"; }
                Looper.MainLooper.Post(() => resultCallback?.OnReceiveValue(new Java.Lang.String(result)));
            });
        }

        public void GoBack()
        {
            if (!canGoBack) return;
            pendingLoad = "back";
            _ = Track(async () =>
            {
                await Ready;
                try { await page.GoBackAsync(new NavigationOptions { Timeout = 30000 }); }
                catch (Exception) { }
            });
        }

        public void Reload() => _ = Track(async () =>
        {
            await Ready;
            pendingLoad = "reload";
            try { await page.ReloadAsync(new ReloadOptions { Timeout = 30000 }); }
            catch (Exception) { }
        });

        public void ClearHistory() => _ = Track(async () =>
        {
            await Ready;
            await session.SendAsync("Page.resetNavigationHistory");
            await UpdateHistoryAsync();
        });

        public void AddJavascriptInterface(Java.Lang.Object obj, string interfaceName)
        {
            interfaces[interfaceName] = obj;
            var methods = obj.GetType().GetMethods()
                .Select(m => m.GetCustomAttribute<Java.Interop.ExportAttribute>()?.Name)
                .Where(n => n != null)
                .Select(n => $"{n}: function() {{ return __androidBridge({JsonSerializer.Serialize(interfaceName)}, {JsonSerializer.Serialize(n)}, JSON.stringify(Array.prototype.map.call(arguments, a => a === undefined || a === null ? null : String(a)))); }}");
            var script = $"window[{JsonSerializer.Serialize(interfaceName)}] = {{ {string.Join(", ", methods)} }};";
            _ = Track(async () =>
            {
                await Ready;
                await page.EvaluateExpressionOnNewDocumentAsync(script);
                try { await page.EvaluateExpressionAsync(script); }
                catch (Exception) { }
            });
        }

        public void RemoveJavascriptInterface(string interfaceName) => interfaces.TryRemove(interfaceName, out _);

        public Android.Print.PrintDocumentAdapter CreatePrintDocumentAdapter(string documentName) =>
            new Android.Print.PrintDocumentAdapter(documentName, Url);

        static async Task Track(Func<Task> work)
        {
            Interlocked.Increment(ref busy);
            try { await Task.Run(work); }
            finally { Interlocked.Decrement(ref busy); }
        }

        static Task<T> OnMain<T>(Func<T> func)
        {
            var done = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
            Looper.MainLooper.Post(() =>
            {
                try { done.SetResult(func()); }
                catch (Exception e) { done.SetException(e); Looper.UncaughtException(e); }
            });
            return done.Task;
        }

        async Task InitAsync()
        {
            await launchGate.WaitAsync();
            try
            {
                browser ??= await Puppeteer.LaunchAsync(new LaunchOptions
                {
                    Headless = true,
                    ExecutablePath = ChromiumPath,
                    Args = new[]
                    {
                        "--no-sandbox", "--disable-gpu", "--ignore-certificate-errors", "--disable-popup-blocking",
                        "--disable-background-networking", "--disable-component-update", "--disable-sync", "--no-first-run",
                        "--disable-features=BackForwardCache",
                        $"--host-resolver-rules=\"{System.Environment.GetEnvironmentVariable("PHONE_HOST_RESOLVER_RULES")}\"",
                    },
                });
            }
            finally
            {
                launchGate.Release();
            }

            page = await browser.NewPageAsync();
            session = await page.CreateCDPSessionAsync();
            await page.SetViewportAsync(new ViewPortOptions { Width = Width / 2, Height = Height / 2 });
            await page.SetUserAgentAsync(Settings.UserAgentString);
            await session.SendAsync("Page.setDownloadBehavior", new Dictionary<string, object> { ["behavior"] = "deny" });
            await page.ExposeFunctionAsync<string, string, string, string>("__androidBridge", CallInterface);
            await page.ExposeFunctionAsync<string, bool, string>("__androidNavigate", OpenLink);
            await page.EvaluateExpressionOnNewDocumentAsync(LinkScript);
            await page.SetRequestInterceptionAsync(true);
            if (Offline) await page.SetOfflineModeAsync(true);
            page.Request += OnRequest;
            page.RequestFailed += OnRequestFailed;
            page.Response += OnResponse;
            page.Load += OnLoad;
        }

        /// <summary>
        /// Links that Chromium would hand to the system (mailto: and other schemes) and new windows
        /// come to the web view as on Android.
        /// </summary>
        const string LinkScript = @"
            document.addEventListener('click', function (e) {
                var a = e.target.closest && e.target.closest('a[href]');
                if (!a) return;
                var newWindow = a.target === '_blank';
                if (newWindow || !/^(https?|javascript):/i.test(a.href)) { e.preventDefault(); __androidNavigate(a.href, newWindow); }
            }, true);
            window.open = function (url) { __androidNavigate(new URL(url, location.href).href, true); return null; };";

        string OpenLink(string url, bool newWindow)
        {
            _ = Track(() => newWindow ? OpenWindowAsync(url) : OpenOtherSchemeAsync(url));
            return null;
        }

        async Task OpenOtherSchemeAsync(string url)
        {
            if (!await OnMain(() => client.ShouldOverrideUrlLoading(this, new WebResourceRequest(url))))
            {
                LoadUrl(url);
            }
        }

        /// <summary>
        /// Unlike Android, where the page's call blocks until the Java method returns and receives
        /// its result, this stub passes every argument as a string, runs the method later on a
        /// background task and always gives the page null.
        /// </summary>
        string CallInterface(string name, string method, string argumentsJson)
        {
            if (!interfaces.TryGetValue(name, out var target)) return null;
            var info = target.GetType().GetMethods().FirstOrDefault(m => m.GetCustomAttribute<Java.Interop.ExportAttribute>()?.Name == method);
            if (info == null) return null;
            var arguments = JsonSerializer.Deserialize<string[]>(argumentsJson) ?? Array.Empty<string>();
            var parameters = info.GetParameters().Select((p, i) => (object)(i < arguments.Length ? arguments[i] : null)).ToArray();
            // Android runs JavaScript interface methods on a background thread.
            _ = Track(() =>
            {
                try { info.Invoke(target, parameters); }
                catch (TargetInvocationException e) { Looper.UncaughtException(e.InnerException); }
                return Task.CompletedTask;
            });
            return null;
        }

        bool IsMainNavigation(IRequest request) => request.IsNavigationRequest && request.Frame == page.MainFrame;

        async void OnRequest(object sender, RequestEventArgs e)
        {
            var request = e.Request;
            Interlocked.Increment(ref busy);
            try
            {
                if (IsMainNavigation(request) && request.RedirectChain.Length == 0)
                {
                    var fromApp = pendingLoad != null;
                    pendingLoad = null;
                    if (!fromApp && request.Method == HttpMethod.Get &&
                        await OnMain(() => client.ShouldOverrideUrlLoading(this, new WebResourceRequest(request.Url))))
                    {
                        lock (ignoredFailures) ignoredFailures.Add(request.Url);
                        await request.AbortAsync(RequestAbortErrorCode.Aborted);
                        return;
                    }

                    Url = request.Url;
                    var stopped = await OnMain(() =>
                    {
                        stopRequested = false;
                        client.OnPageStarted(this, request.Url, null);
                        // Progress is reported only as 10 at the start and 100 at the end; Android
                        // also reports the steps in between.
                        chromeClient.OnProgressChanged(this, 10);
                        return stopRequested;
                    });
                    if (stopped)
                    {
                        lock (ignoredFailures) ignoredFailures.Add(request.Url);
                        await request.AbortAsync(RequestAbortErrorCode.Aborted);
                        return;
                    }
                }

                await request.ContinueAsync();
            }
            catch (Exception)
            {
            }
            finally
            {
                Interlocked.Decrement(ref busy);
            }
        }

        void OnResponse(object sender, ResponseCreatedEventArgs e)
        {
            var response = e.Response;
            if (!IsMainNavigation(response.Request)) return;
            response.Headers.TryGetValue("content-disposition", out var disposition);
            if (disposition == null || !disposition.Contains("attachment", StringComparison.OrdinalIgnoreCase)) return;
            lock (ignoredFailures) ignoredFailures.Add(response.Url);
            response.Headers.TryGetValue("content-type", out var mime);
            response.Headers.TryGetValue("content-length", out var length);
            // A download leaves the page as it was.
            Url = page.Url;
            _ = OnMain(() =>
            {
                downloadListener?.OnDownloadStart(response.Url, Settings.UserAgentString, disposition, mime, long.TryParse(length, out var l) ? l : 0);
                chromeClient.OnProgressChanged(this, 100);
                return 0;
            });
        }

        async void OnRequestFailed(object sender, RequestEventArgs e)
        {
            var request = e.Request;
            if (!IsMainNavigation(request)) return;
            lock (ignoredFailures)
            {
                if (ignoredFailures.Remove(request.Url)) return;
            }
            try
            {
                await UpdateHistoryAsync();
                await OnMain(() =>
                {
                    // The error code is always Connect here, whereas Android reports the kind of
                    // failure, such as a host lookup or a timeout.
                    client.OnReceivedError(this, new WebResourceRequest(request.Url), new WebResourceError(ClientError.Connect, request.FailureText));
                    chromeClient.OnProgressChanged(this, 100);
                    client.OnPageFinished(this, request.Url);
                    return 0;
                });
            }
            catch (Exception)
            {
            }
        }

        async void OnLoad(object sender, EventArgs e)
        {
            Interlocked.Increment(ref busy);
            try
            {
                var url = page.Url;
                if (url == "about:blank") return;
                await UpdateHistoryAsync();
                await OnMain(() =>
                {
                    chromeClient.OnProgressChanged(this, 100);
                    client.OnPageFinished(this, url);
                    return 0;
                });
            }
            catch (Exception)
            {
            }
            finally
            {
                Interlocked.Decrement(ref busy);
            }
        }

        async Task OpenWindowAsync(string url)
        {
            await OnMain(() =>
            {
                if (!Settings.SupportMultipleWindows)
                {
                    LoadUrl(url);
                    return 0;
                }
                // The new window gets its own web view, whose client decides where the URL goes.
                var message = new Message { Obj = new WebViewTransport() };
                message.Target = m =>
                {
                    var target = (m.Obj as WebViewTransport)?.WebView;
                    if (target != null && !target.client.ShouldOverrideUrlLoading(target, new WebResourceRequest(url)))
                    {
                        target.LoadUrl(url);
                    }
                };
                chromeClient.OnCreateWindow(this, false, true, message);
                return 0;
            });
        }

        async Task UpdateHistoryAsync()
        {
            var history = await session.SendAsync("Page.getNavigationHistory");
            var index = history.Value.GetProperty("currentIndex").GetInt32();
            var entries = history.Value.GetProperty("entries").EnumerateArray()
                .Select(x => x.GetProperty("url").GetString()).ToList();
            canGoBack = entries.Take(index).Any(u => u != "about:blank");
            canGoForward = index < entries.Count - 1;
        }

        public class WebViewTransport : Java.Lang.Object
        {
            public WebView WebView { get; set; }
        }
    }
}
