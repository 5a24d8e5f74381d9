using System;
using System.Reactive.Linq;
using FFImageLoading.Forms;
using Calsafen.B2B.Base;
using Calsafen.B2B.Behaviors;
using Calsafen.B2B.Controls;
using Calsafen.B2B.Controls.Components;
using Calsafen.B2B.Features.Notifications;
using Calsafen.B2B.Features.Notifications.Services;
using Calsafen.B2B.Features.Remember;
using Calsafen.B2B.Resources;
using Calsafen.B2B.Services;
using Calsafen.B2B.Services.WEB;
using ReactiveUI;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace Calsafen.B2B.Features.Main
{
    public partial class MainView : BaseContentPage<MainViewModel>
    {
        private readonly IErpViewService _erpViewService;

        public MainView(INotificationsClient notificationsClient, IErpViewService erpViewService, IRememberCredentials remember)
        {
            InitializeComponent();

            _erpViewService = erpViewService;

            NavigationPage.SetHasNavigationBar(this, false);

            // NavigationReceived payloads may hold several values split by ';'; an empty payload
            // means the web view navigated on its own and only the home flag is recomputed.
            var bindErpViewService = Observable.FromEventPattern<string>(_erpViewService, nameof(_erpViewService.NavigationReceived))
                .Subscribe(x =>
                {
                    // Any navigation request closes the side menu first so the target page is not
                    // hidden behind it.
                    ViewModel.MenuIsOpened = false;
                    if (!string.IsNullOrEmpty(x.EventArgs))
                    {
                        var parts = x.EventArgs.Split(';');

                        if (parts.Length > 1)
                        {
                            var partToNavigate = 0;
                            // With two or more parts, UWP reads the second part and other
                            // platforms the first; a part containing "SiteSeleccionado" selects
                            // command argument "1", any other value "0".
                            var partNavigate = Device.RuntimePlatform == Device.UWP ? parts[1] : parts[0];
                            if (partNavigate.Contains("SiteSeleccionado"))
                                partToNavigate = 1;
                            ViewModel.Navigate.Execute(partToNavigate.ToString());
                            _erpViewService.HomeLoaded = true;
                        }
                        else
                        {
                            ViewModel.Navigate.Execute(parts[0]);
                            _erpViewService.HomeLoaded = true;
                        }
                    }
                    else
                    {
                        // The current source minus its domain is compared exactly, so only
                        // "Modulo1/Menu.aspx" counts as home; other pages switch the back text to
                        // the menu-back string.
                        var href = new SelectorViewModel().QUitarDominio(WvContent.Source.ToString());
                        if (href.Equals("Modulo1/Menu.aspx"))
                            _erpViewService.HomeLoaded = true;
                        else
                        {
                            _erpViewService.HomeLoaded = false;
                            ViewModel.TextBack = Strings.MenuBack;
                        }
                    }
                });

            // The event argument indexes ButtonsMenu directly, so it must lie within the array;
            // index 3, for example, stores that button's anchor as UrlLabCrearOrdenRepeticion. The
            // cast assumes ButtonsMenu is a ButtonWithIndicator array.
            var bindShowLab = Observable.FromEventPattern<int>(_erpViewService, nameof(_erpViewService.ShowLab))
                .Subscribe(x => 
                {
                    var buttonWithIndicator = ((ButtonWithIndicator[]) ViewModel.ButtonsMenu)[x.EventArgs];
                    
                    // Indexes outside 0 to 7 fall through to default after the lookup, leaving
                    // every lab URL unchanged.
                    switch (x.EventArgs)
                    {
                        case 0:
                            _erpViewService.UrlLabOrdenesRecibidas = buttonWithIndicator.Anchor;
                            break;
                        case 1:
                            _erpViewService.UrlLabPendientes = buttonWithIndicator.Anchor;
                            break;
                        case 2:
                            _erpViewService.UrlLabCrearOrden = buttonWithIndicator.Anchor;
                            break;
                        case 3:
                            _erpViewService.UrlLabCrearOrdenRepeticion = buttonWithIndicator.Anchor;
                            break;
                        case 4:
                            _erpViewService.UrlLabFacturarOrden = buttonWithIndicator.Anchor;
                            break;
                        case 5:
                            _erpViewService.UrlTodasOrdenes = buttonWithIndicator.Anchor;
                            break;
                        case 6:
                            _erpViewService.UrlCrearFactura = buttonWithIndicator.Anchor;
                            break;
                        case 7:
                            _erpViewService.UrlConsultaTitulares = buttonWithIndicator.Anchor;
                            break;
                        default:
                            break;
                    }
                });

            // Clearing the stored flag and credentials, then the checkbox and password box, keeps
            // the form from offering credentials that were just deleted.
            var bindErpViewServiceRestore = Observable.FromEventPattern(_erpViewService, nameof(_erpViewService.RestoreCredentials))
                .Subscribe(x =>
                {
                    remember.Set(false);
                    remember.Delete();

                    ChbRememberCredentials.IsChecked = false;
                    EnPass.Password = string.Empty;
                });

            // Subscriptions are tied to Disposables so the service events stop reaching this page
            // once it is disposed.
            bindErpViewService.DisposeWith(Disposables);
            bindShowLab.DisposeWith(Disposables);
            bindErpViewServiceRestore.DisposeWith(Disposables);

            ImgLoginLogo.Success += ImgLoginLogo_Success;
        }

        /// <summary>
        /// The login grid starts at opacity 0 and scale 0, so it appears only after the logo loads;
        /// fade then spring-scale run one after the other, 350 ms each.
        /// </summary>
        private async void ImgLoginLogo_Success(object sender, CachedImageEvents.SuccessEventArgs e)
        {
            await GridLogin.FadeTo(1, 350).ConfigureAwait(false);
            await GridLogin.ScaleTo(1, 350, Easing.SpringOut).ConfigureAwait(false);
        }

        private void InitializeComponent()
        {
            Main = this;

            // Web content area
            GridContentWeb = new Grid
            {
                RowSpacing = 0,
                Opacity = 0,
                IsVisible = false
            };
            GridContentWeb.RowDefinitions.Add(new RowDefinition { Height = new GridLength(46) });
            GridContentWeb.RowDefinitions.Add(new RowDefinition { Height = new GridLength(150) });
            GridContentWeb.RowDefinitions.Add(new RowDefinition { Height = GridLength.Star });
            GridContentWeb.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            WvContent = new WebViewWithLogin
            {
                Opacity = 1,
                Margin = new Thickness(0, 0, 0, 0),
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand
            };
            Grid.SetRow(WvContent, 0);
            Grid.SetRowSpan(WvContent, 3);
            GridContentWeb.Children.Add(WvContent);

            BarcodeView = new BarcodeScannerAlertView
            {
                IsVisible = false,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand
            };
            Grid.SetRow(BarcodeView, 1);
            GridContentWeb.Children.Add(BarcodeView);

            AiWebView = new ActivityIndicator
            {
                Color = GetResource<Color>("PrimaryColor"),
                IsVisible = false,
                IsRunning = false,
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center
            };
            Grid.SetRow(AiWebView, 0);
            Grid.SetRowSpan(AiWebView, 3);
            GridContentWeb.Children.Add(AiWebView);

            GridToolBar = new Grid
            {
                RowSpacing = 0,
                ColumnSpacing = 0,
                BackgroundColor = GetResource<Color>("BackgroundViewsColor"),
                Padding = new Thickness(0, 6, 0, 0)
            };
            Grid.SetRow(GridToolBar, 0);

            tbContent = new ToolBar
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand
            };
            GridToolBar.Children.Add(tbContent);

            AiToolBar = new ActivityIndicator
            {
                Color = GetResource<Color>("PrimaryColor"),
                IsVisible = false,
                IsRunning = false,
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center
            };
            GridToolBar.Children.Add(AiToolBar);

            GridContentWeb.Children.Add(GridToolBar);

            // Login area
            GridContentLogin = new Grid
            {
                ColumnSpacing = 0,
                RowSpacing = 0
            };
            GridContentLogin.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(10, GridUnitType.Star) });
            GridContentLogin.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(80, GridUnitType.Star) });
            GridContentLogin.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(10, GridUnitType.Star) });
            GridContentLogin.RowDefinitions.Add(new RowDefinition { Height = GridLength.Star });
            GridContentLogin.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            GridContentLogin.RowDefinitions.Add(new RowDefinition { Height = GridLength.Star });

            ImgLoginBackground = new Image
            {
                Source = ImageSource.FromFile(Device.RuntimePlatform == Device.UWP ? "Assets/fondo.png" : "fondo.png"),
                Aspect = Aspect.AspectFill,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand
            };
            Grid.SetColumnSpan(ImgLoginBackground, 3);
            Grid.SetRowSpan(ImgLoginBackground, 3);
            GridContentLogin.Children.Add(ImgLoginBackground);

            FrLoginBackground = new Frame
            {
                HasShadow = false,
                BackgroundColor = GetResource<Color>("BackgroundViewsColor"),
                Opacity = 0.8,
                CornerRadius = 0,
                VerticalOptions = LayoutOptions.FillAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand
            };
            Grid.SetColumn(FrLoginBackground, 1);
            Grid.SetRow(FrLoginBackground, 1);
            GridContentLogin.Children.Add(FrLoginBackground);

            FrLogin = new Frame
            {
                HasShadow = false,
                BackgroundColor = Color.Transparent,
                CornerRadius = 0,
                Padding = new Thickness(10),
                VerticalOptions = LayoutOptions.FillAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand
            };
            Grid.SetColumn(FrLogin, 1);
            Grid.SetRow(FrLogin, 1);

            var loginContentGrid = new Grid
            {
                RowSpacing = 0,
                ColumnSpacing = 0,
                Padding = new Thickness(0),
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand
            };

            GridLogin = new Grid
            {
                RowSpacing = 15,
                ColumnSpacing = 0,
                Opacity = 0,
                Scale = 0,
                IsVisible = false,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand
            };
            GridLogin.RowDefinitions.Add(new RowDefinition { Height = new GridLength(60) });
            GridLogin.RowDefinitions.Add(new RowDefinition { Height = new GridLength(30) });
            GridLogin.RowDefinitions.Add(new RowDefinition { Height = new GridLength(30) });
            GridLogin.RowDefinitions.Add(new RowDefinition { Height = new GridLength(20) });
            GridLogin.RowDefinitions.Add(new RowDefinition { Height = new GridLength(20) });
            GridLogin.RowDefinitions.Add(new RowDefinition { Height = new GridLength(40) });
            GridLogin.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            ImgLoginLogo = new CachedImage
            {
                Source = ImageSource.FromFile(Device.RuntimePlatform == Device.UWP ? "Assets/logo.png" : "logo.png"),
                Aspect = Aspect.AspectFit,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand
            };
            if (Device.RuntimePlatform == Device.UWP)
                ImgLoginLogo.DownsampleHeight = 1000;
            GridLogin.Children.Add(ImgLoginLogo);

            EnUser = new EntryWithBorder
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.Center
            };
            Grid.SetRow(EnUser, 1);
            EnUser.SetValue(EntryWithBorder.PlaceholderProperty, Strings.LoginUser);
            GridLogin.Children.Add(EnUser);

            EnPass = new EntryWithBorder
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.Center
            };
            Grid.SetRow(EnPass, 2);
            EnPass.SetValue(EntryWithBorder.IsPasswordProperty, true);
            EnPass.SetValue(EntryWithBorder.PlaceholderProperty, Strings.LoginPassword);
            GridLogin.Children.Add(EnPass);

            var rememberLayout = new StackLayout
            {
                Spacing = 0,
                Orientation = StackOrientation.Horizontal,
                Margin = new Thickness(0, -10, 0, 0)
            };
            Grid.SetRow(rememberLayout, 3);

            ChbRememberCredentials = new CheckBox
            {
                Color = GetResource<Color>("PrimaryColor"),
                HorizontalOptions = LayoutOptions.Start,
                VerticalOptions = LayoutOptions.Center
            };
            rememberLayout.Children.Add(ChbRememberCredentials);

            LblRememberPassword = new Label
            {
                Text = Strings.RememberCredentials,
                VerticalOptions = LayoutOptions.Center,
                FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label))
            };
            Grid.SetRow(LblRememberPassword, 4);
            if (Device.RuntimePlatform == Device.iOS)
                LblRememberPassword.Margin = new Thickness(-10, 0, 0, 0);
            rememberLayout.Children.Add(LblRememberPassword);

            GridLogin.Children.Add(rememberLayout);

            LbError = new Label
            {
                FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label)),
                TextColor = GetResource<Color>("RedColor"),
                Margin = new Thickness(0, -10, 0, 0),
                HorizontalTextAlignment = TextAlignment.Center
            };
            Grid.SetRow(LbError, 4);
            GridLogin.Children.Add(LbError);

            BtnDoLogin = new ButtonWithIndicator
            {
                Style = GetResource<Style>("ButtonWithIndicatorStyle"),
                WidthRequest = 150,
                Margin = new Thickness(0, -10, 0, 0),
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.Center
            };
            Grid.SetRow(BtnDoLogin, 5);
            BtnDoLogin.SetValue(ButtonWithIndicator.TextProperty, Strings.LoginEnter);
            BtnDoLogin.SetValue(ButtonWithIndicator.IsEnabledProperty, false);
            GridLogin.Children.Add(BtnDoLogin);

            var linksLayout = new StackLayout
            {
                Orientation = StackOrientation.Vertical
            };
            Grid.SetRow(linksLayout, 6);

            BtnGoRegister = CreateLinkButton(Strings.LoginRegister);
            BtnGoRegister.SetValue(ButtonWithIndicator.IsEnabledProperty, true);
            linksLayout.Children.Add(BtnGoRegister);

            BtnGoNoCliente = CreateLinkButton(Strings.LoginNoCliente);
            linksLayout.Children.Add(BtnGoNoCliente);

            BtnGoToGeneratePassword = CreateLinkButton(Strings.LoginPasswordGenerate);
            linksLayout.Children.Add(BtnGoToGeneratePassword);

            BtnGoToAdmin = CreateLinkButton(Strings.LoginToAdmin);
            linksLayout.Children.Add(BtnGoToAdmin);

            BtnGoToAgent = CreateLinkButton(Strings.LoginToAgent);
            linksLayout.Children.Add(BtnGoToAgent);

            GridLogin.Children.Add(linksLayout);

            loginContentGrid.Children.Add(GridLogin);

            AiLogin = new ActivityIndicator
            {
                Color = GetResource<Color>("PrimaryColor"),
                IsVisible = true,
                IsRunning = true,
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center
            };
            loginContentGrid.Children.Add(AiLogin);

            FrLogin.Content = loginContentGrid;
            GridContentLogin.Children.Add(FrLogin);

            // Side menu
            GridMenu = new Grid
            {
                RowSpacing = 0,
                ColumnSpacing = 0,
                IsVisible = false
            };
            GridMenu.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(250) });
            GridMenu.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });

            GridBlankMenu = new Grid
            {
                Opacity = 0,
                BackgroundColor = GetResource<Color>("GrayColor"),
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand
            };
            Grid.SetColumn(GridBlankMenu, 0);
            Grid.SetColumnSpan(GridBlankMenu, 2);
            TapCloseMenu = new TapGestureRecognizer();
            GridBlankMenu.GestureRecognizers.Add(TapCloseMenu);
            GridMenu.Children.Add(GridBlankMenu);

            MenuView = new MenuView
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand
            };
            Grid.SetColumn(MenuView, 0);
            GridMenu.Children.Add(MenuView);

            // Notifications
            NotificationView = new NotificationsAlertView
            {
                IsVisible = false,
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center
            };
            NotificationView.SetBinding(NotificationsAlertView.ParentWidthProperty, new Binding("Width", source: Main));

            MainGrid = new Grid();
            MainGrid.Children.Add(GridContentWeb);
            MainGrid.Children.Add(GridContentLogin);
            MainGrid.Children.Add(GridMenu);
            MainGrid.Children.Add(NotificationView);

            Content = MainGrid;
        }

        private ButtonWithIndicator CreateLinkButton(string text)
        {
            var button = new ButtonWithIndicator
            {
                Style = GetResource<Style>("ButtonWithIndicatorStyle"),
                TextColor = GetResource<Color>("PrimaryColor"),
                Margin = new Thickness(0, -10, 0, 0),
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.Center
            };
            button.SetValue(ButtonWithIndicator.TextProperty, text);
            button.SetValue(ButtonWithIndicator.FontSizeProperty, 12d);
            button.SetValue(ButtonWithIndicator.BackgroundColorProperty, Color.Transparent);
            return button;
        }

        /// <summary>
        /// Page resources take priority; a missing key falls back to the application dictionary,
        /// whose indexer throws if the key is absent there too.
        /// </summary>
        private T GetResource<T>(string key)
        {
            if (Resources != null && Resources.TryGetValue(key, out var value))
                return (T)value;
            return (T)Application.Current.Resources[key];
        }
    }
}
