/*
 * Checks the rules in the app's own code by calling that code directly, with no phone process, and
 * asserting on what it returns, raises, stores or prints. xUnit builds a new instance for each
 * test, so the constructor runs FormsApp.Start before every test. Tests that build views or
 * renderers run their body inside FormsApp.OnMain and assert only on the values it hands back.
 * Tests share state through Preferences, SecureStorage, FormsApp.Tracked and Console output. The
 * nested Services class acts as dependency container, user store and notification service at once,
 * and records what the view model saves and registers.
 */
using System.Reactive.Linq;
using Calsafen.B2B.Base;
using Calsafen.B2B.Controls;
using Calsafen.B2B.Droid.CustomRenderers;
using Calsafen.B2B.Extensions;
using Calsafen.B2B.Features.AppSettings;
using Calsafen.B2B.Features.Main;
using Calsafen.B2B.Features.Notifications;
using Calsafen.B2B.Helper;
using Calsafen.B2B.Model;
using Calsafen.B2B.Services;
using Calsafen.B2B.Services.CustomLog;
using Calsafen.B2B.Services.Dependency;
using Calsafen.B2B.Services.Notifications;
using Calsafen.B2B.Services.Track;
using Newtonsoft.Json;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xunit;

namespace Calsafen.B2B.Tests
{
    /// <summary>The rules, branches and error paths that the jobs rest on, in the app's own code.</summary>
    [Collection("phone")]
    public class RuleTests
    {
        public RuleTests() => FormsApp.Start();

        [Fact]
        public void LoginScript_QuotesTheCredentialsAndCallsTheModesLoginFunction()
        {
            // The name and password hold a quote and a backslash so the expected text shows the
            // escaping: the quote becomes \' and the backslash becomes \\, so a\b'c appears as
            // a\\b\'c inside the single-quoted JavaScript literal.
            var admin = JavascriptHelper.GetDoLoginScript(LoginMode.Admin, "o'brien", @"a\b'c", "onError();");
            Assert.Contains(@"document.getElementById('usuario').value='o\'brien';", admin);
            Assert.Contains(@"document.getElementById('contraseña').value='a\\b\'c';", admin);
            Assert.Contains("loginAdmin();", admin);
            Assert.Contains("loginAgent();", JavascriptHelper.GetDoLoginScript(LoginMode.Agent, "u", "p", ""));
            Assert.Contains("loginUser();", JavascriptHelper.GetDoLoginScript(LoginMode.User, "u", "p", ""));
            // For the undefined mode 7 the script must call no login function at all; "checkLogin"
            // is removed first because that name may still appear.
            Assert.DoesNotContain("login", JavascriptHelper.GetDoLoginScript((LoginMode)7, "u", "p", "").Replace("checkLogin", ""));
        }

        [Fact]
        public void MenuJson_TypeWordsAndDisplayValuesBecomeTypesAndVisibility()
        {
            // The input mixes casings, a numeric type and the visibility values empty, "none",
            // null and "block".
            var items = JsonConvert.DeserializeObject<List<CustomMenuItem>>(
                "[{\"type\":\"BUTTON\",\"visibility\":\"\"},{\"type\":\"userInfo\",\"visibility\":\"none\"}," +
                "{\"type\":\"separator\",\"visibility\":null},{\"type\":1,\"visibility\":\"block\"}]");
            // The test expects "BUTTON" to match Button regardless of case, and "userInfo",
            // "separator" and the number 1 all to come out as UserInfo.
            Assert.Equal(new[] { CustomMenuItemType.Button, CustomMenuItemType.UserInfo, CustomMenuItemType.UserInfo, CustomMenuItemType.UserInfo }, items.Select(i => i.Type));
            // Only "none" and null hide an item here; an empty string and "block" both count as
            // visible.
            Assert.Equal(new[] { true, false, false, true }, items.Select(i => i.Visible));
        }

        [Fact]
        public void OrderActionLabels_MapToActionsAndAnythingElseToNone()
        {
            Assert.Equal(OrderActions.Pdf, "Save PDF".GetOrderAction());
            Assert.Equal(OrderActions.Images, "Images downloaded".GetOrderAction());
            Assert.Equal(OrderActions.Mail, "Send by Mail".GetOrderAction());
            Assert.Equal(OrderActions.Csv, "Download Csv".GetOrderAction());
            // Labels must match exactly, case included, so "save pdf" gives None; a null receiver
            // must also give None rather than throw.
            Assert.Equal(OrderActions.None, "save pdf".GetOrderAction());
            Assert.Equal(OrderActions.None, ((string)null).GetOrderAction());
        }

        [Fact]
        public void WebViewBase_ClassifiesUrlsAndReportsPrintingErrors()
        {
            var web = new WebViewBase();
            // Case decides nothing here: an upper-case PDF link on the shop host is external,
            // while the upper-case portal path on the same host is not. Bare www hosts count as
            // external; reCAPTCHA, PayPal and relative paths do not.
            Assert.True(web.IsExternalUrl("https://shop.example/docs/TARIFA.PDF"));
            Assert.False(web.IsExternalUrl("HTTPS://SHOP.EXAMPLE/Portal/"));
            Assert.True(web.IsExternalUrl("www.example.org"));
            Assert.False(web.IsExternalUrl("https://www.google.com/recaptcha/api2/anchor"));
            Assert.False(web.IsExternalUrl("https://www.paypal.com/checkout"));
            Assert.False(web.IsExternalUrl("/Portal/Carrito"));
            // An upper-case mailto counts as an action URL, but tel does not.
            Assert.True(web.IsActionUrl("MAILTO:pedidos@shop.example"));
            Assert.False(web.IsActionUrl("tel:900100200"));

            var errors = new List<string>();
            web.PrintingError += (s, e) => errors.Add(e);
            // Three calls yield only two messages in this order, so one of the three combinations
            // raises no PrintingError at all.
            web.OnPrintingError(true, true);
            web.OnPrintingError(false, true);
            web.OnPrintingError(false, false);
            Assert.Equal(new[] { "Not supported", "Impossible to print in this printer" }, errors);
        }

        [Fact]
        public void WebViewWithLogin_ReportsLoginResultsAndBuildsTheDaysGuestLink()
        {
            var login = new WebViewWithLogin();
            // A new login view is expected to start at BASE_URL.
            Assert.Equal(WebViewBase.BASE_URL, ((UrlWebViewSource)login.Source).Url);
            var done = 0;
            var errors = new List<string>();
            login.LoginDone += (s, e) => done++;
            login.LoginError += (s, e) => errors.Add(e);
            // Null and whitespace results both count as success, so done reaches 2. Any other text
            // is passed unchanged to LoginError.
            login.LoginResult(null);
            login.LoginResult("  ");
            login.LoginResult("Usuario o contraseña incorrectos");
            Assert.Equal(2, done);
            Assert.Equal(new[] { "Usuario o contraseña incorrectos" }, errors);

            // The guest link must end in 32 upper-case hex digits, and a second call must produce
            // the identical URL.
            login.GoNoCliente();
            var guest = ((UrlWebViewSource)login.Source).Url;
            Assert.Matches("^https://shop.example/Usuario/NoCliente/[0-9A-F]{32}$", guest);
            login.GoNoCliente();
            Assert.Equal(guest, ((UrlWebViewSource)login.Source).Url);
        }

        [Fact]
        public async Task MainViewModel_AutoLoginOnceSavesOnlyWhenRememberedAndTagsRegistrations()
        {
            var services = new Services();
            var viewModel = new MainViewModel(services) { User = "cliente", Password = "cliente123", RememberCredentials = true };
            // CanAutoLogin answers true only the first time it is asked.
            Assert.True(viewModel.CanAutoLogin());
            Assert.False(viewModel.CanAutoLogin());

            viewModel.LoginMode = LoginMode.Agent;
            viewModel.RememberCredentials = false;
            // With RememberCredentials off nothing is saved. Once it is on, the saved user carries
            // the name and the current mode, Agent.
            await viewModel.SaveUserAsync();
            Assert.Null(services.Saved);
            viewModel.RememberCredentials = true;
            await viewModel.SaveUserAsync();
            Assert.Equal(("cliente", LoginMode.Agent), (services.Saved.Username, services.Saved.Mode));

            async Task Register(string id) => await viewModel.RegisterPushNotificationsCommand.Execute(id);
            // The user id is cleared first. Registering "V300" must then make no service call at
            // all.
            Preferences.Set(CommonKeys.USER_ID_KEY, string.Empty);
            await Register("V300");
            Assert.Empty(services.Calls);
            await Register("a1");
            await Register("a1");
            viewModel.LoginMode = LoginMode.Admin;
            await Register("a2");
            viewModel.LoginMode = LoginMode.User;
            await Register("C1");
            // Tags are the id followed by the mode in upper case. An unregister comes before a
            // registration whose id or mode differs from the previous one, but not before a1 is
            // repeated in the same mode.
            Assert.Equal(new[] { "unregister", "a1 AGENT", "a1 AGENT", "unregister", "a2 ADMIN", "unregister", "C1 USER" }, services.Calls);
        }

        [Fact]
        public async Task NotificationsCard_StopsAtTheEndsJoinsRelativeUrlsAndClearsTheList()
        {
            var stored = new[]
            {
                NotificationReceived.FromData("Uno", "a", "t1", "/PedidosRealizados/Listar"),
                NotificationReceived.FromData("Dos", "b", "t2", null),
                NotificationReceived.FromData("Tres", "c", "t3", "https://www.example.org/x"),
            };
            // The notifications are written straight to SecureStorage under the key the card reads
            // them from.
            await SecureStorage.SetAsync(CommonKeys.NotificationsSettingsKey, JsonConvert.SerializeObject(stored));

            var (counts, url) = await FormsApp.OnMain(async () =>
            {
                var card = new NotificationsAlertView();
                var web = new WebView { Source = "https://shop.example/" };
                var count = card.FindByName<Label>("LblCount");
                var seen = new List<string>();
                await card.ShowNotificationsAsync(web);
                // Moving left at the first card stays on 1 / 3. Three moves right stop at 3 / 3,
                // and one move back shows 2 / 3.
                await card.MoveToLeft();
                seen.Add(count.Text);
                await card.MoveToRigth();
                await card.MoveToRigth();
                await card.MoveToRigth();
                seen.Add(count.Text);
                await card.MoveToLeft();
                seen.Add(count.Text);
                await card.BtnAcceptCommand.Execute();
                return (seen, ((UrlWebViewSource)web.Source).Url);
            });

            Assert.Equal(new[] { "Notifications: 1 / 3", "Notifications: 3 / 3", "Notifications: 2 / 3" }, counts);
            Assert.Equal("https://shop.example/PedidosRealizados/Listar", url);
            // The list is cleared by storing an empty JSON array, not by removing the key.
            Assert.Equal("[]", await SecureStorage.GetAsync(CommonKeys.NotificationsSettingsKey));
        }

        [Fact]
        public void LogAndTrack_ErrorsCarryTheCallerAndTheDeviceProperties()
        {
            var log = CustomDependencyService.Instance.Get<ILogService>();
            // Without a LogType the tracked caller is an empty string. With
            // LogType.UserInteraction it is the calling method's name, which here is this test.
            log.LogError(new InvalidOperationException("sin llamador"));
            log.LogError(new InvalidOperationException("con llamador"), LogType.UserInteraction);
            // Tracked is read under its own lock, as everywhere in this class.
            lock (FormsApp.Tracked)
            {
                Assert.Contains(FormsApp.Tracked, t => t.Error.Message == "sin llamador" && t.Caller == string.Empty);
                Assert.Contains(FormsApp.Tracked, t => t.Error.Message == "con llamador" && t.Caller == nameof(LogAndTrack_ErrorsCarryTheCallerAndTheDeviceProperties));
            }

            var properties = new Dictionary<string, string>();
            // A null caller is recorded as "Without information.", next to the device idiom and
            // platform.
            new TrackService().TrackError(new Exception("x"), properties, null);
            Assert.Equal("Without information.", properties["Method caller"]);
            Assert.Equal("Phone", properties["Device Idiom"]);
            Assert.Equal("Android", properties["Runtime Platform"]);
            // Reusing the filled dictionary must throw ArgumentException, the exception
            // Dictionary.Add throws for a key that is already present.
            Assert.Throws<ArgumentException>(() => new TrackService().TrackError(new Exception("y"), properties, "again"));
        }

        [Fact]
        public async Task ToolBar_StartsInTheUserLayoutAndItsLogoIsSvgOnlyForLowercaseSvgPaths()
        {
            var kinds = await FormsApp.OnMain(() =>
            {
                var bar = new ToolBar();
                // A new toolbar shows the menu button and hides logout.
                Assert.True(bar.FindByName<Grid>("IbMenu").IsVisible);
                Assert.False(bar.FindByName<Grid>("IbLogout").IsVisible);
                var logo = bar.FindByName<Grid>("IbLogo");
                var seen = new List<Type>();
                // Only a lower-case ".svg" path gives an SVG image, even when a query string
                // follows it. The png path and ".SVG" both give a plain CachedImage.
                foreach (var path in new[] { "img/cliente.svg?v=2", "img/cliente.png", "img/cliente.SVG" })
                {
                    bar.UrlImageClient = path;
                    // Single also checks that each change replaces the logo rather than adding a
                    // second child.
                    seen.Add(logo.Children.Single().GetType());
                }
                return Task.FromResult(seen);
            });
            Assert.Equal(new[] { typeof(FFImageLoading.Svg.Forms.SvgCachedImage), typeof(FFImageLoading.Forms.CachedImage), typeof(FFImageLoading.Forms.CachedImage) }, kinds);
        }

        [Fact]
        public async Task ReaderSettings_StoreDefaultsFirstAndAPageAnswerOtherThanTrueOrFalseIsLogged()
        {
            // Removing the stored settings makes AppearingAsync start from the defaults.
            SecureStorage.Remove(CommonKeys.AppSettingsKey);
            var settings = await FormsApp.OnMain(async () =>
            {
                var viewModel = new AppSettingsViewModel(() => { }, CustomDependencyService.Instance);
                await viewModel.AppearingAsync();
                return viewModel.AppConfiguration;
            });
            Assert.True(settings.UseCameraAsReader);
            Assert.Equal("inaCatalogOK_1.wav", settings.ReaderOkSound);
            // The defaults are also written back to storage, including sounds the view model does
            // not expose here.
            Assert.Contains("\"ReaderNotOkSound\":\"inaCatalogNOOK_1.wav\"", await SecureStorage.GetAsync(CommonKeys.AppSettingsKey));

            var code = await FormsApp.OnMain(async () =>
            {
                var web = new WebViewBase();
                ((IWebViewController)web).EvaluateJavaScriptRequested += script => Task.FromResult("\"quizás\"");
                var bar = new BarcodeScannerAlertView();
                await bar.Show(web);
                var entry = bar.FindByName<Entry>("TxtCode");
                entry.Text = "8412345678905";
                entry.ReturnCommand.Execute(false);
                // The wait gives the asynchronous handling time to finish before the test reads
                // the entry. The code must survive and be logged as a FormatException.
                await Task.Delay(500);
                return entry.Text;
            });
            Assert.Equal("8412345678905", code);
            lock (FormsApp.Tracked) Assert.Contains(FormsApp.Tracked, t => t.Error is FormatException);
        }

        [Fact]
        public async Task OrdersPage_OpensAnExternalLinkOnlyRightAfterAnOrderActionsPageScript()
        {
            // Opening an external link is expected to print "open <url>" on the console, so
            // console output is captured and restored in finally.
            var device = new StringWriter();
            var console = Console.Out;
            var answers = new List<bool>();
            Console.SetOut(device);
            try
            {
                await FormsApp.OnMain(() =>
                {
                    var renderer = new WebViewBaseRenderer(Droid.ActivityProvider.CurrentActivity);
                    var element = new WebViewBase { Source = null };
                    renderer.SetElement(element);
                    // The source is set as if the renderer itself had navigated to the orders
                    // page.
                    element.SetValueFromRenderer(WebView.SourceProperty, new UrlWebViewSource { Url = WebViewBase.ORDERS_URL });
                    // Before any order action, ManageUrl declines the link and nothing is opened.
                    answers.Add(renderer.ManageUrl("https://www.example.org/before"));
                    // A PDF action that carries a URL opens that URL itself, so the next external
                    // link is still not opened.
                    element.ExecuteOrderAction(OrderActions.Pdf, "https://shop.example/Archivo/Ver/P-1001.pdf");
                    answers.Add(renderer.ManageUrl("https://www.example.org/after"));
                    // A CSV action without a URL opens the next external link instead, but only
                    // that one: "again" is not opened.
                    element.ExecuteOrderAction(OrderActions.Csv, null);
                    answers.Add(renderer.ManageUrl("https://www.example.org/csv"));
                    answers.Add(renderer.ManageUrl("https://www.example.org/again"));
                    // Of these calls, only the shop's own CSV URL gets true back from ManageUrl.
                    answers.Add(renderer.ManageUrl("https://shop.example/PedidosRealizados/Csv?pedido=P-1001"));
                    return Task.FromResult(0);
                });
            }
            finally
            {
                Console.SetOut(console);
                await Android.Webkit.WebView.CloseAllAsync();
            }
            var opened = device.ToString();
            Assert.Equal(new[] { false, false, false, false, true }, answers);
            Assert.DoesNotContain("example.org/before", opened);
            Assert.Contains("open https://shop.example/Archivo/Ver/P-1001.pdf", opened);
            Assert.DoesNotContain("example.org/after", opened);
            Assert.Contains("open https://www.example.org/csv", opened);
            Assert.DoesNotContain("example.org/again", opened);
        }

        [Fact]
        public async Task EntryBorderlessRenderer_IsDisposedBeforeItsControlIsCreated()
        {
            await FormsApp.OnMain(() =>
            {
                // The test passes if disposing a renderer that never created its control does not
                // throw.
                new EntryBorderlessRenderer(Droid.ActivityProvider.CurrentActivity).Dispose();
                return Task.FromResult(0);
            });
        }

        /// <summary>
        /// The class implements all three interfaces, so Get returns the instance itself for any of
        /// them and otherwise falls back to the app's own container.
        /// </summary>
        class Services : IDependencyService, IUserService, INotificationsService
        {
            public User Saved { get; private set; }
            public List<string> Calls { get; } = new List<string>();
            public object RegistrationID { get; set; }

            public T Get<T>() where T : class =>
                this as T ?? CustomDependencyService.Instance.Get<T>();

            public void RegisterDependencies() { }
            public Task<User> GetUserAsync() => Task.FromResult(Saved);
            public Task SaveUserAsync(User user) { Saved = user; return Task.CompletedTask; }
            public void RemoveUser() => Saved = null;

            public Task RegisterForPushNotifications(IEnumerable<string> tags)
            {
                // The tags are joined with spaces, which yields entries such as "a1 AGENT".
                Calls.Add(string.Join(" ", tags));
                return Task.CompletedTask;
            }

            public Task UnregisterForPushNotifications()
            {
                Calls.Add("unregister");
                return Task.CompletedTask;
            }

            public Task ClearNotifications() => Task.CompletedTask;
        }
    }
}
