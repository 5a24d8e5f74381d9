/*
 * Provides a header toolbar whose buttons turn taps into public request events, and whose layout
 * follows three bindable properties. ManageEvents wires every tap gesture to its event through Rx
 * subscriptions that the caller's CompositeDisposable owns, so the events fire only after that
 * call and stop when the caller disposes. LoginMode picks the admin or user button set through
 * SetAdminMode. AllowBackNavigation shows or hides the back button. UrlImageClient rebuilds the
 * logo from a URL, using an SVG or bitmap image depending on the path's extension.
 */
using System;
using System.IO;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using Calsafen.B2B.Base;
using Calsafen.B2B.Features.Main;
using Calsafen.B2B.Services.CustomLog;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Calsafen.B2B.Controls
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ToolBar : ContentView
    {
        /// <summary>
        /// Resolved once in the constructor; its LogError method is the error callback for every
        /// tap subscription in ManageEvents.
        /// </summary>
        readonly ILogService logService;

        /// <summary>
        /// Defaults to false. Its callback only toggles IbBackNavigation, which SetAdminMode never
        /// touches, so back-button visibility is independent of login mode.
        /// </summary>
        public static readonly BindableProperty AllowBackNavigationProperty =
            BindableProperty.Create(nameof(AllowBackNavigation), typeof(bool), typeof(ToolBar), false, propertyChanged: AllowBackNavigationChanged);

        /// <summary>
        /// Whatever string is set here is appended directly to CommonKeys.BaseUrl to form the logo
        /// address, and each change replaces the logo inside IbLogo.
        /// </summary>
        public static readonly BindableProperty UrlImageClientProperty =
            BindableProperty.Create(nameof(UrlImageClient), typeof(string), typeof(ToolBar), string.Empty, propertyChanged: UrlImageClientPropertyChanged);

        /// <summary>
        /// The default is User, and the changed callback does not fire for the default value. The
        /// XAML therefore has to show the user layout on its own, so IbLogout starts hidden there
        /// until a mode change runs SetAdminMode.
        /// </summary>
        public static readonly BindableProperty LoginModeProperty =
            BindableProperty.Create(nameof(LoginMode), typeof(LoginMode), typeof(ToolBar), Calsafen.B2B.Features.Main.LoginMode.User, propertyChanged: LoginModePropertyChanged);

        /// <summary>
        /// This and the events below are raised only by the subscriptions created in ManageEvents,
        /// with this as sender and null as the event args.
        /// </summary>
        public event EventHandler BackNavigationRequest;

        public event EventHandler MenuRequest;

        public event EventHandler ShoppingCartRequest;

        public event EventHandler ScannerRequest;

        public event EventHandler SearchRequest;

        public event EventHandler HomeNavigationRequest;

        public event EventHandler Logout;

        /// <summary>
        /// Permite retroceder a otra página
        /// </summary>
        public bool AllowBackNavigation
        {
            get => (bool)GetValue(AllowBackNavigationProperty);
            set => SetValue(AllowBackNavigationProperty, value);
        }

        /// <summary>
        /// Url hacia la imagen del cliente
        /// </summary>
        public string UrlImageClient
        {
            get => (string)GetValue(UrlImageClientProperty);
            set => SetValue(UrlImageClientProperty, value);
        }

        /// <summary>
        /// Modo en el que se ingreso
        /// </summary>
        public LoginMode LoginMode
        {
            get => (LoginMode)GetValue(LoginModeProperty);
            set => SetValue(LoginModeProperty, value);
        }

        /// <summary>
        /// In stance
        /// </summary>
        public ToolBar()
        {
            // Must be assigned before ManageEvents runs, because each subscription captures
            // this.logService.LogError when it is created.
            this.logService = DependencyService.Get<ILogService>();
            InitializeComponent();
        }

        /// <summary>
        /// Managed Events
        /// </summary>
        /// <param name="disposables">Disposables</param>
        public void ManageEvents(CompositeDisposable disposables)
        {
            // FromEventPattern attaches its handler on Subscribe and detaches it when the
            // subscription is disposed, so disposing the caller's CompositeDisposable unhooks all
            // seven taps. Calling ManageEvents again without disposing the earlier set attaches a
            // second handler, so each tap then raises its event twice.
            disposables.Add(Observable
                            .FromEventPattern(h => TapBackNavigation.Tapped += h, h => TapBackNavigation.Tapped -= h)
                            .Subscribe(_ =>
                            {
                                BackNavigationRequest?.Invoke(this, null);
                            }, this.logService.LogError));

            disposables.Add(Observable
                            .FromEventPattern(h => TapMenu.Tapped += h, h => TapMenu.Tapped -= h)
                            .Subscribe(_ =>
                            {
                                MenuRequest?.Invoke(this, null);
                            }, this.logService.LogError));

            disposables.Add(Observable
                            .FromEventPattern(h => TapShoppingCart.Tapped += h, h => TapShoppingCart.Tapped -= h)
                            .Subscribe(_ =>
                            {
                                ShoppingCartRequest?.Invoke(this, null);
                            }, this.logService.LogError));

            disposables.Add(Observable
                            .FromEventPattern(h => TapSearch.Tapped += h, h => TapSearch.Tapped -= h)
                            .Subscribe(_ =>
                            {
                                SearchRequest?.Invoke(this, null);
                            }, this.logService.LogError));

            disposables.Add(Observable
                            .FromEventPattern(h => TapLogo.Tapped += h, h => TapLogo.Tapped -= h)
                            .Subscribe(_ =>
                            {
                                HomeNavigationRequest?.Invoke(this, null);
                            }, this.logService.LogError));

            disposables.Add(Observable
                            .FromEventPattern(h => TapScanner.Tapped += h, h => TapScanner.Tapped -= h)
                            .Subscribe(_ =>
                            {
                                ScannerRequest?.Invoke(this, null);
                            }, this.logService.LogError));

            disposables.Add(Observable
                            .FromEventPattern(h => TapLogout.Tapped += h, h => TapLogout.Tapped -= h)
                            .Subscribe(_ =>
                            {
                                Logout?.Invoke(this, null);
                            }, this.logService.LogError));
        }

        /// <summary>
        /// Establece que el ToolBar se muestre para el admin
        /// </summary>
        /// <param name="isAdminMode">Modo Administrador o Usuario</param>
        public void SetAdminMode(bool isAdminMode)
        {
            // In admin mode the five navigation buttons are hidden and only IbLogout shows; in
            // user mode the reverse is true. IbBackNavigation keeps whatever visibility
            // AllowBackNavigation gave it.
            this.IbMenu.IsVisible = !isAdminMode;
            this.IbLogo.IsVisible = !isAdminMode;
            this.IbScanner.IsVisible = !isAdminMode;
            this.IbShoppingCart.IsVisible = !isAdminMode;
            this.IbSearch.IsVisible = !isAdminMode;
            this.IbLogout.IsVisible = isAdminMode;
        }

        private static void AllowBackNavigationChanged(BindableObject bindable, object oldValue, object newValue)
        {
            ((ToolBar)bindable).IbBackNavigation.IsVisible = (bool)newValue;
        }

        /// <summary>
        /// The earlier logo is removed first, so IbLogo holds at most the one image added by this
        /// callback.
        /// </summary>
        private static void UrlImageClientPropertyChanged(BindableObject bindable, object oldValue, object newValue)
        {
            ((ToolBar)bindable).IbLogo.Children.Clear();
            // For example, a value of "img/logo.svg?v=3" yields the base URL followed by
            // "img/logo.svg?v=3".
            var path = $"{CommonKeys.BaseUrl}{newValue}";
            var uri = new Uri(path);
            
            // GetLeftPart keeps the scheme, authority and path but drops the query and fragment.
            // In the example above this leaves a string ending in "logo.svg", so a query string
            // does not hide the extension.
            var uriAux = uri.GetLeftPart(UriPartial.Path);

            // The suffix test is case-sensitive: only ".svg" selects SvgCachedImage, and any other
            // ending takes the CachedImage branch. Both branches load from the full uri, query
            // string included, and use the same centred aspect-fit layout.
            if (uriAux.EndsWith(".svg"))
                ((ToolBar)bindable).IbLogo.Children.Add
                    (new FFImageLoading.Svg.Forms.SvgCachedImage()
                    {
                        Source = FFImageLoading.Svg.Forms.SvgImageSource.FromUri(uri),
                        Aspect = Aspect.AspectFit,
                        BackgroundColor = Color.Transparent,
                        HorizontalOptions = LayoutOptions.Center,
                        VerticalOptions = LayoutOptions.Center,
                    });
            else
            {
                ((ToolBar)bindable).IbLogo.Children.Add
                    (new FFImageLoading.Forms.CachedImage()
                    {
                        Source = new UriImageSource() { Uri = uri },
                        Aspect = Aspect.AspectFit,
                        BackgroundColor = Color.Transparent,
                        HorizontalOptions = LayoutOptions.Center,
                        VerticalOptions = LayoutOptions.Center
                    });
            }
        }

        private static void LoginModePropertyChanged(BindableObject bindable, object oldValue, object newValue)
        {
            // User and Agent share the non-admin layout and only Admin switches to it. A value not
            // listed here leaves the buttons as they were.
            switch ((LoginMode)newValue)
            {
                case Calsafen.B2B.Features.Main.LoginMode.User:
                case Calsafen.B2B.Features.Main.LoginMode.Agent:
                    ((ToolBar)bindable).SetAdminMode(false);
                    break;
                case Calsafen.B2B.Features.Main.LoginMode.Admin:
                    ((ToolBar)bindable).SetAdminMode(true);
                    break;
            }
        }
    }
}
