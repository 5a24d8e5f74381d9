/*
 * Ties a login form and a web view together on one page. Credential fields are bound to the view
 * model, and control, keyboard and web view events are turned into calls on the page's handlers. A
 * static reference to the newest page lets static callers ask it to show notifications.
 * OnAppearing reloads the web view and hides the side menu unless the page is reappearing after
 * the barcode view closed its camera. The subscriptions created in CreateBindings go into the
 * supplied CompositeDisposable, so disposing it detaches them.
 */
namespace Calsafen.B2B.Features.Main
{
    using Calsafen.B2B.Base;
    using Calsafen.B2B.Controls;
    using Calsafen.B2B.Features.Notifications;
    using Calsafen.B2B.Services.Dependency;
    using Calsafen.B2B.Services.Keyboard;
    using ReactiveUI;
    using System;
    using System.Reactive.Linq;
    using System.Threading.Tasks;
    using Xamarin.Forms;

    public partial class MainView : BaseContentPage<MainViewModel>
    {
        #region Private properties

        /// <summary>
        /// Overwritten by every constructor call, so it points at the most recently created page;
        /// ShowNotificationsInScreenAsync reads it.
        /// </summary>
        private static MainView instance;
        /// <summary>
        /// While null, OnAppearing loads WebViewBase.BASE_URL instead.
        /// </summary>
        private string currentUrl;
        private System.Uri loginImageUri;
        private IKeyboardService keyboardService;
        /// <summary>
        /// Captured in OnAppearing from the menu grid's first column; the menu is hidden by
        /// shifting it left by this amount.
        /// </summary>
        private double menuWidth;
        private double previousTopMarginWebView;
        private bool baseUrlLoaded = false;
        private bool isScannerBarVisible = false;
        private bool isScannerOpenning = false;
        private bool settedMode = false;
        private int iteration = 0;

        #endregion Private properties

        #region Constructor

        public MainView()
        {
            // Starting at null makes the first OnAppearing load the base URL.
            this.currentUrl = null;
            instance = this;
            this.keyboardService = CustomDependencyService.Instance.Get<IKeyboardService>();
            InitializeComponent();
        }

        #endregion Constructor

        #region Public methods

        public static async Task ShowNotificationsInScreenAsync()
        {
            // If no page has been constructed, the null-conditional yields null and the completed
            // task is awaited instead, so the call returns without error.
            await (instance?.ShowNotificationsAsync() ?? Task.CompletedTask);
        }

        #endregion Public methods

        #region Protected methods

        protected override void OnAppearing()
        {
            base.OnAppearing();

            // A set IsClosingCamera flag marks a reappearance caused by the scanner closing. The
            // flag is cleared and the web view source, menu offset and login mode are left
            // untouched, so the loaded page survives the scan.
            if (this.BarcodeView.IsClosingCamera)
            {
                this.BarcodeView.IsClosingCamera = false;
            }
            else
            {
                // Reloads the last recorded URL, or the base URL when none was recorded.
                this.WvContent.Source = (this.currentUrl == null) ? WebViewBase.BASE_URL : this.currentUrl;
                // GridLength.Value is a device-independent width only when the column uses
                // absolute units; for star or auto columns it is not a width.
                this.menuWidth = this.GridMenu.ColumnDefinitions[0].Width.Value;
                this.MenuView.TranslationX = -this.menuWidth;
                // The task is started but not awaited, so OnAppearing can return while it is still
                // running.
                this.LoginModeSubscription(this.ViewModel.LoginMode).ConfigureAwait(false);
            }
        }

        protected override void KeyboardWillShow(double keyboardHeight)
        {
            base.KeyboardWillShow(keyboardHeight);

            // The threshold (Height - login) - (Height - login) / 2 equals half of Height - login.
            // Example: Height 800, row height 200 gives login 100 and a threshold of 350. A 400
            // keyboard gives distance -400 + 350 = -50, moving the frame up 50. Below the
            // threshold nothing moves.
            var topFrameHeight = this.GridContentLogin.RowDefinitions[1].Height.Value;
            var login = topFrameHeight / 2;
            if (keyboardHeight >= ((this.Height - login) - ((this.Height - login) / 2)))
            {
                var distance = -keyboardHeight + ((this.Height - login) / 2);
                // Both frames animate in parallel over 250 ms; the combined task is not awaited,
                // so the method returns at once.
                Task.WhenAll(
                    this.FrLogin.TranslateTo(0, distance, 250),
                    this.FrLoginBackground.TranslateTo(0, distance, 250));
            }
        }

        /// <summary>
        /// Returning true on every press consumes hardware back. The page is never popped this way;
        /// it only steps back through web view history when there is history to go back to.
        /// </summary>
        protected override bool OnBackButtonPressed()
        {
            if (this.WvContent.CanGoBack)
            {
                this.WvContent.GoBack();
            }
            return true;
        }

        protected override void KeyboardWillHide()
        {
            base.KeyboardWillHide();
            // A non-zero offset means KeyboardWillShow moved the frame, so only then are the
            // frames and the main grid animated back to zero.
            if (this.FrLogin.TranslationY != 0)
            {
                _ = this.MainGrid.TranslateTo(0, 0, 250);
                Task.WhenAll(
                    this.FrLogin.TranslateTo(0, 0, 250),
                    this.FrLoginBackground.TranslateTo(0, 0, 250));
            }
        }

        protected override System.Reactive.Disposables.CompositeDisposable CreateBindings(System.Reactive.Disposables.CompositeDisposable disposables)
        {
            base.CreateBindings(disposables);
            // Two-way bindings, so typing updates the view model and view model changes refill the
            // entries.
            disposables.Add(
                this.Bind(
                    this.ViewModel,
                    vm => vm.User,
                    v => v.EnUser.Text));

            disposables.Add(
                this.Bind(
                    this.ViewModel,
                    vm => vm.Password,
                    v => v.EnPass.Text));

            // RememberCredentials follows the checkbox state in both directions.
            disposables.Add(
                this.Bind(this.ViewModel,
                    vm => vm.RememberCredentials,
                    v => v.ChbRememberCredentials.IsChecked));

            // Skip(1) drops the value WhenAnyValue emits on subscribing, because OnAppearing
            // already applies the current LoginMode. Only later changes are handled, on the main
            // thread.
            disposables.Add(this.ViewModel
                .WhenAnyValue(vm => vm.LoginMode)
                    .Skip(1)
                    .ObserveOn(RxApp.MainThreadScheduler)
                    .Subscribe(async (LoginMode mode) =>
                    {
                        await this.LoginModeSubscription(mode);
                    }));

            // Each helper adds its own subscriptions to the same disposables collection.
            this.SubscribeToLoginChanges(disposables);
            this.ObserveLoginControlsNavigation(disposables);
            this.ObserveLoginEvents(disposables);
            this.ObserveWebViewEvents(disposables);
            this.ObserveToolBaseEvents(disposables);
            this.ObserveMenuEvents(disposables);

            // Commands are assigned once here, so they belong to the view model present when
            // CreateBindings runs.
            this.BtnGoToAdmin.Command = this.ViewModel.GoToAdminCommand;
            this.BtnGoToAgent.Command = this.ViewModel.GoToAgentCommand;
            return disposables;
        }

        #endregion Protected methods

        #region Private methods

        private void SubscribeToLoginChanges(System.Reactive.Disposables.CompositeDisposable disposables)
        {
            // The two filtered streams are complementary, so every (User, Password) pair reaches
            // exactly one of them. The button is enabled only when both are non-blank. For
            // example, user "a" and password " " disables it.
            disposables.Add(
                this.WhenAnyValue(x => x.ViewModel.User, x => x.ViewModel.Password)
                    .Where(x => string.IsNullOrWhiteSpace(x.Item1) || string.IsNullOrWhiteSpace(x.Item2))
                    .Subscribe(
                        _ =>
                        {
                            // UI changes are dispatched to the main thread because the value
                            // stream is not moved onto a UI scheduler first.
                            Device.BeginInvokeOnMainThread(() =>
                            {
                                this.BtnDoLogin.IsEnabled = false;
                            });
                        },
                        LogService.LogError));
            disposables.Add(
                this.WhenAnyValue(x => x.ViewModel.User, x => x.ViewModel.Password)
                    .Where(x => !string.IsNullOrWhiteSpace(x.Item1) && !string.IsNullOrWhiteSpace(x.Item2))
                    .Subscribe(
                        _ =>
                        {
                            Device.BeginInvokeOnMainThread(() =>
                            {
                                this.BtnDoLogin.IsEnabled = true;
                            });
                        },
                        LogService.LogError));

            // Any change to either field, including the initial emission, clears the previous
            // error message.
            disposables.Add(
                this.WhenAnyValue(x => x.ViewModel.User, x => x.ViewModel.Password)
                    .Subscribe(
                        _ =>
                        {
                            Device.BeginInvokeOnMainThread(() =>
                            {
                                this.LbError.Text = string.Empty;
                            });
                        },
                        LogService.LogError));
        }

        private void ObserveLoginControlsNavigation(System.Reactive.Disposables.CompositeDisposable disposables)
        {
            // Return in the user entry moves focus to the password entry.
            var enUserReturnPressed = Observable
                .FromEventPattern(
                    h => this.EnUser.ReturnEvent += h,
                    h => this.EnUser.ReturnEvent -= h);

            disposables.Add(enUserReturnPressed
                .ObserveOn(RxApp.MainThreadScheduler)
                .Subscribe(x =>
                {
                    this.EnPass.Focus();
                },
                LogService.LogError));

            var enPassReturnPressed = Observable
                .FromEventPattern(
                    h => this.EnPass.ReturnEvent += h,
                    h => this.EnPass.ReturnEvent -= h);

            // Return in the password entry submits, the same as tapping the login button.
            disposables.Add(enPassReturnPressed
                .ObserveOn(RxApp.MainThreadScheduler)
                .Subscribe(x =>
                {
                    this.DoLogin();
                },
                LogService.LogError));
        }

        private void ObserveLoginEvents(System.Reactive.Disposables.CompositeDisposable disposables)
        {
            // FromEventPattern attaches the handler when subscribed and detaches it when the
            // subscription is disposed.
            var baseUrlLoadedEvent = Observable
                .FromEventPattern(
                    h => this.WvContent.BaseUrlLoaded += h,
                    h => this.WvContent.BaseUrlLoaded -= h);

            disposables.Add(
                baseUrlLoadedEvent
                    .ObserveOn(RxApp.MainThreadScheduler)
                    .Subscribe(async _ =>
                    {
                        await this.BaseUrlLoadedAsync();
                    }, LogService.LogError));

            // The string event argument is the message handed to LoginError.
            var loginError = Observable
                .FromEventPattern<string>(
                    h => this.WvContent.LoginError += h,
                    h => this.WvContent.LoginError -= h);

            disposables.Add(
                loginError.ObserveOn(RxApp.MainThreadScheduler)
                    .Subscribe(e =>
                    {
                        this.LoginError(e.EventArgs);
                    }, LogService.LogError));

            // LoginDone and BaseUrlLoaded come from the web view, so these handlers run after page
            // loads rather than after user input.
            var loginDone = Observable
                .FromEventPattern(
                    h => this.WvContent.LoginDone += h,
                    h => this.WvContent.LoginDone -= h);

            disposables.Add(loginDone
                .ObserveOn(RxApp.MainThreadScheduler)
                .Subscribe(_ =>
                {
                    this.LoginDone();
                }, LogService.LogError));

            // Handlers run on the main scheduler, so DoLogin can touch controls directly.
            var btnDoLoginClicked = Observable
                .FromEventPattern(
                    h => this.BtnDoLogin.Clicked += h,
                    h => this.BtnDoLogin.Clicked -= h);

            disposables.Add(btnDoLoginClicked
                .ObserveOn(RxApp.MainThreadScheduler)
                .Subscribe(_ =>
                {
                    this.DoLogin();
                }, LogService.LogError));

            var btnGoRegisterClicked = Observable
                .FromEventPattern(
                    h => this.BtnGoRegister.Clicked += h,
                    h => this.BtnGoRegister.Clicked -= h);

            disposables.Add(btnGoRegisterClicked
                .ObserveOn(RxApp.MainThreadScheduler)
                .Subscribe(_ =>
                {
                    this.GoRegister();
                }, LogService.LogError));

            var btnGoToGeneratePassword = Observable
                .FromEventPattern(
                    h => this.BtnGoToGeneratePassword.Clicked += h,
                    h => this.BtnGoToGeneratePassword.Clicked -= h);

            disposables.Add(btnGoToGeneratePassword
                .ObserveOn(RxApp.MainThreadScheduler)
                .Subscribe(_ =>
                {
                    this.GoForgottenPassword();
                }, LogService.LogError));

            // Each navigation button maps to exactly one page method; the click arguments are
            // ignored.
            var btnGoNoCliente = Observable
                .FromEventPattern(
                    h => this.BtnGoNoCliente.Clicked += h,
                    h => this.BtnGoNoCliente.Clicked -= h);

            disposables.Add(btnGoNoCliente
                .ObserveOn(RxApp.MainThreadScheduler)
                .Subscribe(_ =>
                {
                    this.GoNoCliente();
                }, LogService.LogError));
        }

        #endregion Private methods
    }
}
