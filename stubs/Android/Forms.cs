// Stand-in for Xamarin.Forms' Android platform (Xamarin.Forms.Platform.Android): Forms.Init's
// platform services, FormsAppCompatActivity.LoadApplication, the renderers that
// [assembly: ExportRenderer] registers for the views in the page tree, Appearing/Disappearing of
// pages and modal pages, alerts and action sheets that wait for the user's choice, and the back key.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Android.Content;
using Android.OS;
using Xamarin.Forms;
using Xamarin.Forms.Internals;

namespace Xamarin.Forms
{
    /// <summary>Registers a renderer for a view type; the platform creates one for each such view.</summary>
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public sealed class ExportRendererAttribute : HandlerAttribute
    {
        public ExportRendererAttribute(Type handler, Type target) : base(handler, target)
        {
        }
    }

    public static class Forms
    {
        public static bool IsInitialized { get; private set; }

        public static void Init(Context activity, Bundle bundle)
        {
            Looper.MainLooper.Start();
            Device.PlatformServices = new Xamarin.Forms.Platform.Android.AndroidPlatformServices();
            Device.Info = new AndroidDeviceInfo();
            // Always Phone, whereas Forms on Android chooses Tablet for wide screens.
            Device.SetIdiom(TargetIdiom.Phone);
            DependencyService.Register<ISystemResourcesProvider, SystemResourcesProvider>();
            Xamarin.Forms.Platform.Android.Platform.RegisterRenderers();
            IsInitialized = true;
        }

        class SystemResourcesProvider : ISystemResourcesProvider
        {
            public IResourceDictionary GetSystemResources() => new ResourceDictionary();
        }

        class AndroidDeviceInfo : DeviceInfo
        {
            public override Size PixelScreenSize => new Size(global::Android.App.Device.WidthPixels, global::Android.App.Device.HeightPixels);
            public override Size ScaledScreenSize => new Size(Xamarin.Forms.Platform.Android.Platform.ScreenWidth, Xamarin.Forms.Platform.Android.Platform.ScreenHeight);
            public override double ScalingFactor => global::Android.App.Device.Density;
        }
    }
}

namespace Xamarin.Forms.Platform.Android
{
    class LooperTicker : Ticker
    {
        Timer timer;

        public static bool Running { get; private set; }

        protected override void EnableTimer()
        {
            Running = true;
            timer = new Timer(_ => Looper.MainLooper.Post(() => SendSignals(-1)), null, 16, 16);
        }

        protected override void DisableTimer()
        {
            Running = false;
            timer?.Dispose();
            timer = null;
        }
    }

    class AndroidPlatformServices : IPlatformServices
    {
        static readonly HttpClient http = new HttpClient(global::Android.App.Device.CreateHttpHandler());

        public bool IsInvokeRequired => !Looper.MainLooper.IsCurrentThread;

        /// <summary>
        /// Always Light, unlike Forms on Android, which follows the device's night mode.
        /// </summary>
        public OSAppTheme RequestedTheme => OSAppTheme.Light;

        public string RuntimePlatform => Device.Android;

        public void BeginInvokeOnMainThread(Action action) => Looper.MainLooper.Post(action);

        public Ticker CreateTicker() => new LooperTicker();

        public Assembly[] GetAssemblies() => AppDomain.CurrentDomain.GetAssemblies().Where(a => !a.IsDynamic).ToArray();

        public string GetHash(string input) => GetMD5Hash(input);

        public string GetMD5Hash(string input)
        {
            using (var md5 = MD5.Create())
                return string.Concat(md5.ComputeHash(Encoding.UTF8.GetBytes(input)).Select(b => b.ToString("x2")));
        }

        public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes)
        {
            switch (size)
            {
                case NamedSize.Micro: return 10;
                case NamedSize.Small: return 14;
                case NamedSize.Medium: return 17;
                case NamedSize.Large: return 22;
                case NamedSize.Title: return 24;
                case NamedSize.Subtitle: return 16;
                case NamedSize.Caption: return 12;
                case NamedSize.Header: return 96;
                default: return 14;
            }
        }

        public Color GetNamedColor(string name) => Color.Default;

        public Task<Stream> GetStreamAsync(Uri uri, CancellationToken cancellationToken) => http.GetStreamAsync(uri, cancellationToken);

        public IIsolatedStorageFile GetUserStoreForApplication() => new FolderStorage();

        /// <summary>
        /// Only prints the URI, whereas Forms on Android starts a view activity for it.
        /// </summary>
        public void OpenUriAction(Uri uri) => global::Android.App.Device.Event("open " + uri);

        public void QuitApplication() => global::Android.App.Device.Event("app quit");

        /// <summary>
        /// Every view measures at most 100 by 40, clamped to the constraints, unlike Forms, which
        /// measures the native view; e.g. width 80 and infinite height give 80 by 40.
        /// </summary>
        public SizeRequest GetNativeSize(VisualElement view, double widthConstraint, double heightConstraint)
        {
            var width = double.IsInfinity(widthConstraint) ? 100 : Math.Min(100, widthConstraint);
            var height = double.IsInfinity(heightConstraint) ? 40 : Math.Min(40, heightConstraint);
            return new SizeRequest(new Size(width, height));
        }

        public void StartTimer(TimeSpan interval, Func<bool> callback)
        {
            Timer timer = null;
            timer = new Timer(_ => Looper.MainLooper.Post(() =>
            {
                if (!callback()) timer.Dispose();
            }), null, interval, interval);
        }
    }

    /// <summary>The app's private storage: a folder in the phone's storage.</summary>
    class FolderStorage : IIsolatedStorageFile
    {
        static string Root => Path.Combine(System.Environment.GetEnvironmentVariable("PHONE_STORAGE") ?? Path.GetTempPath(), "files");

        static string Full(string path) => Path.Combine(Root, path);

        public Task CreateDirectoryAsync(string path) => Task.FromResult(Directory.CreateDirectory(Full(path)));

        public Task<bool> GetDirectoryExistsAsync(string path) => Task.FromResult(Directory.Exists(Full(path)));

        public Task<bool> GetFileExistsAsync(string path) => Task.FromResult(File.Exists(Full(path)));

        public Task<DateTimeOffset> GetLastWriteTimeAsync(string path) => Task.FromResult(new DateTimeOffset(File.GetLastWriteTimeUtc(Full(path))));

        public Task<Stream> OpenFileAsync(string path, FileMode mode, FileAccess access) =>
            Task.FromResult<Stream>(new FileStream(Full(path), mode, access));

        public Task<Stream> OpenFileAsync(string path, FileMode mode, FileAccess access, FileShare share) =>
            Task.FromResult<Stream>(new FileStream(Full(path), mode, access, share));
    }

    public class ElementChangedEventArgs<TElement> : EventArgs where TElement : Element
    {
        public ElementChangedEventArgs(TElement oldElement, TElement newElement)
        {
            OldElement = oldElement;
            NewElement = newElement;
        }

        public TElement OldElement { get; }
        public TElement NewElement { get; }
    }

    public interface IVisualElementRenderer : IDisposable
    {
        VisualElement Element { get; }
        void SetElement(VisualElement element);
    }

    public abstract class VisualElementRenderer<TElement> : global::Android.Views.View, IVisualElementRenderer where TElement : VisualElement
    {
        protected VisualElementRenderer(Context context) : base(context)
        {
        }

        public TElement Element { get; private set; }

        VisualElement IVisualElementRenderer.Element => Element;

        public void SetElement(VisualElement element)
        {
            var old = Element;
            if (old != null) old.PropertyChanged -= OnElementPropertyChanged;
            Element = (TElement)element;
            if (Element != null) Element.PropertyChanged += OnElementPropertyChanged;
            OnElementChanged(new ElementChangedEventArgs<TElement>(old, Element));
        }

        protected virtual void OnElementChanged(ElementChangedEventArgs<TElement> e)
        {
        }

        protected virtual void OnElementPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
        }
    }

    public abstract class ViewRenderer<TView, TNativeView> : VisualElementRenderer<TView>
        where TView : View where TNativeView : global::Android.Views.View
    {
        protected ViewRenderer(Context context) : base(context)
        {
        }

        public TNativeView Control { get; private set; }

        protected virtual TNativeView CreateNativeControl() => default;

        protected void SetNativeControl(TNativeView control) => Control = control;

        protected override void OnElementChanged(ElementChangedEventArgs<TView> e)
        {
            base.OnElementChanged(e);
            if (e.OldElement != null) e.OldElement.FocusChangeRequested -= OnFocusChangeRequested;
            if (e.NewElement != null) e.NewElement.FocusChangeRequested += OnFocusChangeRequested;
        }

        static VisualElement focused;

        void OnFocusChangeRequested(object sender, VisualElement.FocusRequestArgs e)
        {
            if (Control == null) return;
            if (e.Focus)
            {
                // One view has the focus at a time.
                if (focused != null && focused != Element) focused.SetValueFromRenderer(VisualElement.IsFocusedPropertyKey, false);
                focused = Element;
                e.Result = Control.RequestFocus();
            }
            else
            {
                Control.ClearFocus();
                e.Result = true;
            }
            Element.SetValueFromRenderer(VisualElement.IsFocusedPropertyKey, e.Focus && e.Result);
        }
    }

    public class EntryRenderer : ViewRenderer<Entry, global::Android.Widget.EditText>
    {
        public EntryRenderer(Context context) : base(context)
        {
        }

        protected override global::Android.Widget.EditText CreateNativeControl() => new global::Android.Widget.EditText(Context);

        protected override void OnElementChanged(ElementChangedEventArgs<Entry> e)
        {
            if (e.NewElement != null && Control == null)
            {
                SetNativeControl(CreateNativeControl());
                Control.EditorAction += OnEditorAction;
            }
            base.OnElementChanged(e);
        }

        void OnEditorAction(object sender, global::Android.Widget.TextView.EditorActionEventArgs e)
        {
            // The return key ends the input: the keyboard goes and the entry completes.
            Control.ClearFocus();
            global::Android.Views.InputMethods.InputMethodManager.Instance.HideSoftInputFromWindow(Control.WindowToken, global::Android.Views.InputMethods.HideSoftInputFlags.None);
            ((IEntryController)Element).SendCompleted();
        }
    }

    public class FormsWebChromeClient : global::Android.Webkit.WebChromeClient
    {
        /// <summary>
        /// Empty here: nothing is kept, whereas Forms keeps the activity for the page's file
        /// chooser.
        /// </summary>
        public void SetContext(Context context)
        {
        }
    }

    public class FormsWebViewClient : global::Android.Webkit.WebViewClient
    {
        WebNavigationResult navigationResult = WebNavigationResult.Success;
        WebViewRenderer renderer;
        string lastUrlNavigatedCancel;

        public FormsWebViewClient(WebViewRenderer renderer)
        {
            this.renderer = renderer ?? throw new ArgumentNullException(nameof(renderer));
        }

        public override bool ShouldOverrideUrlLoading(global::Android.Webkit.WebView view, global::Android.Webkit.IWebResourceRequest request) =>
            renderer.SendNavigatingCanceled(request?.Url?.ToString());

        public override void OnPageStarted(global::Android.Webkit.WebView view, string url, global::Android.Graphics.Bitmap favicon)
        {
            if (renderer?.Element == null || string.IsNullOrWhiteSpace(url) || url == WebViewRenderer.AssetBaseUrl) return;
            var cancel = false;
            if (!url.Equals(renderer.UrlCanceled, StringComparison.OrdinalIgnoreCase)) cancel = renderer.SendNavigatingCanceled(url);
            renderer.UrlCanceled = null;
            if (cancel)
            {
                navigationResult = WebNavigationResult.Cancel;
                view.StopLoading();
            }
            else
            {
                navigationResult = WebNavigationResult.Success;
                base.OnPageStarted(view, url, favicon);
            }
        }

        public override void OnPageFinished(global::Android.Webkit.WebView view, string url)
        {
            if (renderer?.Element == null || url == WebViewRenderer.AssetBaseUrl) return;
            var source = new UrlWebViewSource { Url = url };
            renderer.IgnoreSourceChanges = true;
            renderer.Element.SetValueFromRenderer(WebView.SourceProperty, source);
            renderer.IgnoreSourceChanges = false;
            var navigate = navigationResult != WebNavigationResult.Failure || !url.Equals(lastUrlNavigatedCancel, StringComparison.OrdinalIgnoreCase);
            lastUrlNavigatedCancel = navigationResult == WebNavigationResult.Cancel ? url : null;
            if (navigate)
            {
                ((IWebViewController)renderer.Element).SendNavigated(new WebNavigatedEventArgs(renderer.GetCurrentWebNavigationEvent(), source, url, navigationResult));
            }
            renderer.UpdateCanGoBackForward();
            base.OnPageFinished(view, url);
        }

        public override void OnReceivedError(global::Android.Webkit.WebView view, global::Android.Webkit.IWebResourceRequest request, global::Android.Webkit.WebResourceError error)
        {
            if (request.Url.ToString() == renderer?.Control?.Url)
            {
                navigationResult = error.ErrorCode == global::Android.Webkit.ClientError.Timeout ? WebNavigationResult.Timeout : WebNavigationResult.Failure;
            }
            base.OnReceivedError(view, request, error);
        }
    }

    public class WebViewRenderer : ViewRenderer<WebView, global::Android.Webkit.WebView>, IWebViewDelegate
    {
        public const string AssetBaseUrl = "file:///android_asset/";

        WebNavigationEvent eventState;

        public WebViewRenderer(Context context) : base(context)
        {
        }

        internal bool IgnoreSourceChanges { get; set; }

        internal string UrlCanceled { get; set; }

        protected IWebViewController ElementController => Element;

        protected virtual global::Android.Webkit.WebViewClient GetWebViewClient() => new FormsWebViewClient(this);

        protected virtual FormsWebChromeClient GetFormsWebChromeClient() => new FormsWebChromeClient();

        protected override global::Android.Webkit.WebView CreateNativeControl() => new global::Android.Webkit.WebView(Context);

        public void LoadHtml(string html, string baseUrl)
        {
            eventState = WebNavigationEvent.NewPage;
            Control.LoadDataWithBaseURL(baseUrl ?? AssetBaseUrl, html, "text/html", "UTF-8", null);
        }

        public void LoadUrl(string url) => LoadUrl(url, true);

        void LoadUrl(string url, bool fireNavigatingCanceled)
        {
            if (!fireNavigatingCanceled || !SendNavigatingCanceled(url))
            {
                eventState = WebNavigationEvent.NewPage;
                Control.LoadUrl(url);
            }
        }

        internal bool SendNavigatingCanceled(string url)
        {
            if (Element == null || string.IsNullOrWhiteSpace(url)) return true;
            if (url == AssetBaseUrl) return false;
            var args = new WebNavigatingEventArgs(eventState, new UrlWebViewSource { Url = url }, url);
            ElementController.SendNavigating(args);
            UpdateCanGoBackForward();
            UrlCanceled = args.Cancel ? null : url;
            return args.Cancel;
        }

        internal WebNavigationEvent GetCurrentWebNavigationEvent() => eventState;

        internal void UpdateCanGoBackForward()
        {
            if (Element == null || Control == null) return;
            ElementController.CanGoBack = Control.CanGoBack();
            ElementController.CanGoForward = Control.CanGoForward();
        }

        protected override void OnElementChanged(ElementChangedEventArgs<WebView> e)
        {
            base.OnElementChanged(e);

            if (Control == null && e.NewElement != null)
            {
                var webView = CreateNativeControl();
                webView.SetWebViewClient(GetWebViewClient());
                var chromeClient = GetFormsWebChromeClient();
                chromeClient.SetContext(Context);
                webView.SetWebChromeClient(chromeClient);
                webView.Settings.JavaScriptEnabled = true;
                webView.Settings.DomStorageEnabled = true;
                SetNativeControl(webView);
            }

            if (e.OldElement != null)
            {
                var old = (IWebViewController)e.OldElement;
                old.EvalRequested -= OnEvalRequested;
                old.EvaluateJavaScriptRequested -= OnEvaluateJavaScriptRequested;
                old.GoBackRequested -= OnGoBackRequested;
                old.ReloadRequested -= OnReloadRequested;
            }

            if (e.NewElement != null)
            {
                var element = (IWebViewController)e.NewElement;
                element.EvalRequested += OnEvalRequested;
                element.EvaluateJavaScriptRequested += OnEvaluateJavaScriptRequested;
                element.GoBackRequested += OnGoBackRequested;
                element.ReloadRequested += OnReloadRequested;
                Load();
            }
        }

        protected override void OnElementPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            base.OnElementPropertyChanged(sender, e);
            if (e.PropertyName == WebView.SourceProperty.PropertyName) Load();
        }

        void Load()
        {
            if (IgnoreSourceChanges) return;
            Element.Source?.Load(this);
            UpdateCanGoBackForward();
        }

        void OnEvalRequested(object sender, EvalRequested e) => LoadUrl("javascript:" + e.Script, false);

        Task<string> OnEvaluateJavaScriptRequested(string script)
        {
            var result = new JavascriptResult();
            Control.EvaluateJavascript(script, result);
            return result.JsResult;
        }

        void OnGoBackRequested(object sender, EventArgs e)
        {
            if (Control.CanGoBack())
            {
                eventState = WebNavigationEvent.Back;
                Control.GoBack();
            }
            UpdateCanGoBackForward();
        }

        void OnReloadRequested(object sender, EventArgs e)
        {
            eventState = WebNavigationEvent.Refresh;
            Control.Reload();
        }

        class JavascriptResult : Java.Lang.Object, global::Android.Webkit.IValueCallback
        {
            readonly TaskCompletionSource<string> source = new TaskCompletionSource<string>();
            public Task<string> JsResult => source.Task;
            public void OnReceiveValue(Java.Lang.Object result) => source.TrySetResult(result?.ToString());
        }
    }

    public class FormsAppCompatActivity : global::Android.App.Activity
    {
        protected void LoadApplication(Application application) => Platform.SetApplication(this, application);

        public override void OnBackPressed()
        {
            // When nothing handles the key, this stub only prints an event instead of finishing
            // the activity as Android's default back handling does.
            if (!Platform.SendBackButtonPressed()) global::Android.App.Device.Event("app closed");
        }
    }

    /// <summary>An alert or action sheet waiting for the user's choice.</summary>
    public class PendingDialog
    {
        internal PendingDialog(string title, string message, IEnumerable<string> buttons, Action<string> choose)
        {
            Title = title;
            Message = message;
            Buttons = buttons.Where(b => b != null).ToList();
            Choose = choice =>
            {
                if (!Buttons.Contains(choice)) return false;
                Platform.Dialog = null;
                choose(choice);
                return true;
            };
        }

        public string Title { get; }
        public string Message { get; }
        public IReadOnlyList<string> Buttons { get; }
        public Func<string, bool> Choose { get; }
    }

    /// <summary>The running app on the phone's screen.</summary>
    public static class Platform
    {
        public const double ScreenWidth = 360;
        public const double ScreenHeight = 600;

        static readonly Dictionary<Type, Type> registered = new Dictionary<Type, Type>
        {
            [typeof(Entry)] = typeof(EntryRenderer),
            [typeof(WebView)] = typeof(WebViewRenderer),
        };
        static readonly Dictionary<VisualElement, IVisualElementRenderer> renderers = new Dictionary<VisualElement, IVisualElementRenderer>();
        static readonly ModalNavigation modals = new ModalNavigation();

        public static global::Android.App.Activity CurrentActivity { get; private set; }

        public static Application Application { get; private set; }

        public static PendingDialog Dialog { get; internal set; }

        public static IReadOnlyList<Page> ModalStack => modals.ModalStack;

        /// <summary>True while an animation runs.</summary>
        public static bool Animating => LooperTicker.Running;

        /// <summary>The page on top: the newest modal page, else the main page.</summary>
        public static Page CurrentPage => modals.ModalStack.LastOrDefault() ?? Application?.MainPage;

        public static IVisualElementRenderer GetRenderer(VisualElement element)
        {
            lock (renderers) return renderers.TryGetValue(element, out var renderer) ? renderer : null;
        }

        internal static void RegisterRenderers()
        {
            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies().Where(a => !a.IsDynamic))
            {
                IList<CustomAttributeData> attributes;
                try { attributes = assembly.GetCustomAttributesData(); }
                catch { continue; }
                foreach (var data in attributes.Where(a => a.AttributeType == typeof(ExportRendererAttribute)))
                {
                    registered[(Type)data.ConstructorArguments[0].Value] = (Type)data.ConstructorArguments[1].Value;
                }
            }
        }

        internal static void SetApplication(global::Android.App.Activity activity, Application application)
        {
            CurrentActivity = activity;
            Application = application;
            application.NavigationProxy.Inner = modals;
            MessagingCenter.Subscribe<Page, AlertArguments>(activity, Page.AlertSignalName, (page, a) =>
                Dialog = new PendingDialog(a.Title, a.Message, new[] { a.Accept, a.Cancel }, choice => a.SetResult(choice == a.Accept)));
            MessagingCenter.Subscribe<Page, ActionSheetArguments>(activity, Page.ActionSheetSignalName, (page, a) =>
                Dialog = new PendingDialog(a.Title, null, new[] { a.Cancel, a.Destruction }.Concat(a.Buttons ?? Enumerable.Empty<string>()), a.SetResult));
            Looper.Idle = Sync;
            Sync();
            application.SendStart();
            application.MainPage?.SendAppearing();
        }

        internal static bool SendBackButtonPressed()
        {
            if (Dialog != null)
            {
                var dialog = Dialog;
                Dialog = null;
                dialog.Choose(dialog.Buttons.LastOrDefault());
                return true;
            }
            return CurrentPage?.SendBackButtonPressed() ?? false;
        }

        /// <summary>Lays out new pages and keeps one renderer for each rendered view in the page tree.</summary>
        public static void Sync()
        {
            if (Application == null) return;
            var alive = new HashSet<VisualElement>();
            foreach (var page in new[] { Application.MainPage }.Concat(modals.ModalStack).Where(p => p != null))
            {
                if (page.Bounds.Width <= 0) page.Layout(new Rectangle(0, 0, ScreenWidth, ScreenHeight));
                if (page is NavigationPage navigation && navigation.CurrentPage?.Bounds.Width <= 0)
                    navigation.CurrentPage.Layout(new Rectangle(0, 0, ScreenWidth, ScreenHeight));
                Walk(page, alive);
            }

            List<IVisualElementRenderer> gone;
            lock (renderers)
            {
                gone = renderers.Where(r => !alive.Contains(r.Key)).Select(r => r.Value).ToList();
                foreach (var key in renderers.Keys.Where(k => !alive.Contains(k)).ToList()) renderers.Remove(key);
            }
            foreach (var renderer in gone) renderer.Dispose();
        }

        static readonly PropertyInfo isPlatformEnabled =
            typeof(VisualElement).GetProperty("IsPlatformEnabled", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);

        static void Walk(Element element, HashSet<VisualElement> alive)
        {
            if (element is VisualElement visual)
            {
                alive.Add(visual);
                // Every element on screen is backed by the platform, as the real one does with a renderer each.
                if (!(bool)isPlatformEnabled.GetValue(visual)) isPlatformEnabled.SetValue(visual, true);
                bool known;
                lock (renderers) known = renderers.ContainsKey(visual);
                if (!known)
                {
                    var type = element.GetType();
                    while (type != null && !registered.ContainsKey(type)) type = type.BaseType;
                    if (type != null)
                    {
                        var renderer = (IVisualElementRenderer)Activator.CreateInstance(registered[type], CurrentActivity);
                        lock (renderers) renderers[visual] = renderer;
                        renderer.SetElement(visual);
                    }
                }
            }

            foreach (var child in ((IElementController)element).LogicalChildren.ToList()) Walk(child, alive);
        }

        class ModalNavigation : INavigation
        {
            readonly List<Page> stack = new List<Page>();

            public IReadOnlyList<Page> ModalStack => stack.ToList();

            public IReadOnlyList<Page> NavigationStack => new List<Page>();

            Page Top => stack.LastOrDefault() ?? Application.MainPage;

            public Task PushModalAsync(Page modal) => PushModalAsync(modal, true);

            /// <summary>
            /// animated is ignored and the returned task is already complete, whereas Forms waits
            /// for the push animation when animated is true.
            /// </summary>
            public Task PushModalAsync(Page modal, bool animated)
            {
                var previous = Top;
                stack.Add(modal);
                previous?.SendDisappearing();
                Sync();
                modal.SendAppearing();
                return Task.CompletedTask;
            }

            public Task<Page> PopModalAsync() => PopModalAsync(true);

            public Task<Page> PopModalAsync(bool animated)
            {
                var modal = stack.LastOrDefault();
                if (modal == null) return Task.FromResult<Page>(null);
                stack.Remove(modal);
                modal.SendDisappearing();
                Top?.SendAppearing();
                return Task.FromResult(modal);
            }

            public void InsertPageBefore(Page page, Page before) => throw new NotSupportedException();
            public Task<Page> PopAsync() => throw new NotSupportedException();
            public Task<Page> PopAsync(bool animated) => throw new NotSupportedException();
            public Task PopToRootAsync() => throw new NotSupportedException();
            public Task PopToRootAsync(bool animated) => throw new NotSupportedException();
            /// <summary>
            /// Throws NotSupportedException, whereas Forms on Android throws
            /// InvalidOperationException for PushAsync outside a NavigationPage.
            /// </summary>
            public Task PushAsync(Page page) => throw new NotSupportedException();
            public Task PushAsync(Page page, bool animated) => throw new NotSupportedException();
            public void RemovePage(Page page) => throw new NotSupportedException();
        }
    }
}
