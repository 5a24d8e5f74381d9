/*
 * Builds the main page in code. A root grid stacks four layers, each drawn above the ones before
 * it: the web content with its toolbar and barcode overlay, the login form over a background
 * image, a side menu, and a centred notifications view. The web layer, login form and menu start
 * hidden or transparent, and the login spinner starts running, so other code must reveal them.
 */
using System;
using FFImageLoading.Forms;
using Calsafen.B2B.Base;
using Calsafen.B2B.Controls;
using Calsafen.B2B.Features.Notifications;
using Calsafen.B2B.Resources;
using Xamarin.Forms;

namespace Calsafen.B2B.Features.Main
{
    public partial class MainView : BaseContentPage<MainViewModel>
    {
        private MainView Main;
        private Grid MainGrid, GridContentWeb, GridToolBar, GridContentLogin, GridLogin, GridMenu, GridBlankMenu;
        private WebViewWithLogin WvContent;
        private BarcodeScannerAlertView BarcodeView;
        private ActivityIndicator AiWebView, AiToolBar, AiLogin;
        private ToolBar tbContent;
        private Image ImgLoginBackground;
        private Frame FrLoginBackground, FrLogin;
        private CachedImage ImgLoginLogo;
        private EntryBorderless EnUser, EnPass;
        private CheckBox ChbRememberCredentials;
        private Label LblRememberPassword, LbError;
        /// <summary>
        /// BtnDoLogin starts disabled, while BtnGoRegister is explicitly enabled.
        /// </summary>
        private ButtonWithIndicator BtnDoLogin, BtnGoRegister, BtnGoNoCliente, BtnGoToGeneratePassword, BtnGoToAdmin, BtnGoToAgent;
        /// <summary>
        /// Attached to GridBlankMenu, which spans both menu columns beneath MenuView, so only taps
        /// outside the 250-wide menu reach it.
        /// </summary>
        private TapGestureRecognizer TapCloseMenu;
        private MenuView MenuView;
        private NotificationsAlertView NotificationView;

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

            EnUser = new EntryBorderless
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.Center
            };
            Grid.SetRow(EnUser, 1);
            EnUser.SetValue(EntryBorderless.PlaceholderProperty, Strings.LoginUser);
            GridLogin.Children.Add(EnUser);

            EnPass = new EntryBorderless
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.Center
            };
            Grid.SetRow(EnPass, 2);
            EnPass.SetValue(EntryBorderless.IsPasswordProperty, true);
            EnPass.SetValue(EntryBorderless.PlaceholderProperty, Strings.LoginPassword);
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

        /// <summary>
        /// The negative top margin pulls the stacked links closer together.
        /// </summary>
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
            // The cast throws if the stored value is not a T, for example when a Style key is read
            // as a Color.
            if (Resources != null && Resources.TryGetValue(key, out var value))
                return (T)value;
            return (T)Application.Current.Resources[key];
        }
    }
}
