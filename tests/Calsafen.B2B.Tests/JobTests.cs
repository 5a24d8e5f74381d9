/*
 * Drives the whole app through a PhoneSession: each test sends text commands such as tap, type,
 * enter, pick, web, push and restart, and asserts on the screen and event text they return. Until
 * and UntilScreen are used to wait for a piece of text before checking, and results of a command
 * and the following wait are often joined because the awaited text may show in either. The checks
 * rest on the shop server's fixed data, such as cliente with customer C1001, its orders P-1001 and
 * P-1002, and the three product codes. The "phone" collection makes xUnit run these tests one
 * after another and not in parallel with DialogServiceTests.
 */
using Xunit;

namespace Calsafen.B2B.Tests
{
    /// <summary>One test a job of shared/JOBS.md, each driving the phone as a user does.</summary>
    [Collection("phone")]
    public class JobTests
    {
        /// <summary>
        /// The trailing newline makes this match only the line for the portal's home URL, not
        /// longer ones such as /Portal/Buscar or /Portal/Carrito.
        /// </summary>
        const string Portal = "web https://shop.example/Portal/\n";

        static PhoneSession LoggedIn(string user = "cliente", string password = "cliente123")
        {
            var phone = new PhoneSession();
            // BtnGoToAgent appearing is taken as the sign that the login form is on screen.
            phone.Until("BtnGoToAgent");
            phone.LogIn(user, password);
            // IbMenu becoming tappable marks that the portal page has loaded after login.
            phone.Until("IbMenu: tappable");
            return phone;
        }

        [Fact]
        public void Start_ShowsTheLoginFormWithThePageLinks()
        {
            using var phone = new PhoneSession();
            var screen = phone.Until("BtnGoToAgent");
            Assert.Contains("web (behind) https://shop.example/", screen);
            Assert.Contains("BtnGoRegister: button \"Register\"", screen);
            Assert.Contains("BtnGoToGeneratePassword", screen);
            Assert.Contains("BtnGoToAdmin", screen);
            Assert.DoesNotContain("BtnGoNoCliente", screen);
        }

        [Fact]
        public void LogIn_ShowsThePageErrorOnAWrongPasswordAndThePortalOtherwise()
        {
            using var phone = new PhoneSession();
            phone.Do("type EnUser cliente");
            // With a user name but no password the login button stays disabled.
            Assert.Contains("BtnDoLogin: button \"Enter\" (disabled)", phone.Do("tap BtnDoLogin"));
            phone.Do("type EnPass nope");
            // The page's own error text for a wrong login is what LbError shows.
            Assert.Contains("LbError: \"Usuario o contraseña incorrectos\"", phone.Do("tap BtnDoLogin") + phone.Until("LbError"));
            phone.Do("type EnPass cliente123");
            // Pressing enter in the password field logs in just as the button does.
            phone.Do("enter EnPass");
            var screen = phone.UntilScreen("IbMenu: tappable");
            Assert.Contains(Portal, screen);
            Assert.DoesNotContain("EnUser", screen);
        }

        [Fact]
        public void RememberCredentials_LogsInAfterRestartUntilLogout()
        {
            using var phone = new PhoneSession();
            phone.Do("tap ChbRememberCredentials");
            phone.LogIn("cliente", "cliente123");
            phone.Until("IbMenu: tappable");
            // With ChbRememberCredentials on, the app comes back straight into the portal after
            // its process is killed; after Salir the next restart shows the login form with an
            // empty password.
            Assert.Contains("app process killed", phone.Do("restart"));
            phone.Until(Portal);
            phone.Do("tap IbMenu");
            phone.Do("pick LvMenuItems Salir");
            phone.Until("BtnDoLogin");
            phone.Do("restart");
            var screen = phone.Until("BtnGoToAgent");
            Assert.DoesNotContain("IbMenu", screen);
            Assert.Contains("EnPass: entry \"\"", screen);
        }

        [Fact]
        public void Panels_SwapLabelsAndLogInToThatPanel()
        {
            using var phone = new PhoneSession();
            phone.Until("BtnGoToAgent");
            // Each panel button shows one of the two panels not chosen: on the admin panel they
            // read User and Agent, on the agent panel Admin and User.
            var admin = phone.Do("tap BtnGoToAdmin");
            Assert.Contains("BtnGoToAdmin: button \"Log in to the User panel\"", admin);
            Assert.Contains("BtnGoToAgent: button \"Log in to the Agent panel\"", admin);
            var agent = phone.Do("tap BtnGoToAgent");
            Assert.Contains("BtnGoToAdmin: button \"Log in to the Admin panel\"", agent);
            Assert.Contains("BtnGoToAgent: button \"Log in to the User panel\"", agent);
            phone.Do("tap BtnGoToAdmin");
            // The server matches the panel as well, so the user account cliente fails on the admin
            // panel.
            Assert.Contains("LbError: \"Usuario o contraseña incorrectos\"", phone.LogIn("cliente", "cliente123") + phone.Until("LbError"));
            phone.LogIn("admin", "admin123");
            var screen = phone.Until("web https://shop.example/Admin/");
            // The admin panel gets a logout button and no side menu.
            Assert.Contains("IbLogout: tappable", screen);
            Assert.DoesNotContain("IbMenu", screen);
        }

        [Fact]
        public void LinkButtons_OpenTheRegisterAndPasswordPages()
        {
            using var phone = new PhoneSession();
            phone.Until("BtnGoToAgent");
            var register = phone.Do("tap BtnGoRegister") + phone.Until("RegistroCliente");
            Assert.Contains("web https://shop.example/RegistroCliente/", register);
            // The register page opens without the side menu that a logged-in portal has.
            Assert.DoesNotContain("IbMenu", phone.Do("screen"));
            phone.Do("back");
            phone.Until("BtnGoToGeneratePassword");
            Assert.Contains("web https://shop.example/Generar/", phone.Do("tap BtnGoToGeneratePassword") + phone.Until("Generar/"));
        }

        [Fact]
        public void NoConnection_OpensTheRetryPageThatClosesOnceOnline()
        {
            using var phone = new PhoneSession();
            phone.Until("BtnGoToAgent");
            phone.Do("network off");
            phone.Do("type EnUser cliente");
            phone.Do("type EnPass cliente123");
            // With the network off, the login tap opens the retry view instead of the portal.
            Assert.Contains("[NoConnectivityView]", phone.Do("tap BtnDoLogin"));
            var started = DateTime.UtcNow;
            Assert.Contains("[NoConnectivityView]", phone.Do("tap BtnCheckConnectivity"));
            // Checking again while still offline takes over eight seconds and leaves the retry
            // view open.
            Assert.True(DateTime.UtcNow - started > TimeSpan.FromSeconds(8), "ten tries a second apart");
            phone.Do("network on");
            Assert.Contains("EnUser", phone.Do("tap BtnCheckConnectivity"));
        }

        [Fact]
        public void SideMenu_ShowsThePageMenuAndClicksTheChosenItem()
        {
            using var phone = LoggedIn();
            var menu = phone.Do("tap IbMenu") + phone.Until("LvMenuItems");
            // The list holds only the page's visible side-menu entries, so Ofertas, hidden with
            // display none, is left out, and the customer entry becomes LbCustomer with the
            // account's name.
            Assert.Contains("LvMenuItems: list [Inicio | Mis pedidos | Salir]", menu);
            Assert.Contains("LbCustomer: \"Ferretería López\"", menu);
            // Tapping the blank area beside the list closes the menu.
            Assert.DoesNotContain("LvMenuItems", phone.Do("tap GridBlankMenu"));
            phone.Do("tap IbMenu");
            Assert.Contains("web https://shop.example/PedidosRealizados/Listar", phone.Do("pick LvMenuItems Mis pedidos") + phone.Until("Listar"));
        }

        [Fact]
        public void Toolbar_ClicksThePageButtonsAndGoesBack()
        {
            using var phone = LoggedIn();
            // IbBackNavigation goes back through the web history, from Carrito to the Buscar page
            // seen before it.
            Assert.Contains("web https://shop.example/Portal/Buscar", phone.Do("tap IbSearch") + phone.Until("Buscar\n"));
            Assert.Contains("web https://shop.example/Portal/Carrito", phone.Do("tap IbShoppingCart") + phone.Until("Carrito\n"));
            Assert.Contains("web https://shop.example/Portal/Buscar", phone.Do("tap IbBackNavigation") + phone.Until("Buscar\n"));
            Assert.Contains(Portal, phone.Do("tap IbLogo") + phone.Until(Portal));
        }

        [Fact]
        public void BarcodeBar_SendsCodesToThePageAndPlaysTheResultSound()
        {
            using var phone = LoggedIn();
            Assert.Contains("TxtCode: entry", phone.Do("tap IbScanner"));
            phone.Do("type TxtCode 8412345678905");
            // 8412345678905 is one of the shop's product codes, so the page reports Tornillo 4x40
            // and the OK sound plays; 999 is not one of them and gives the NOOK sound.
            Assert.Contains("sound inaCatalogOK_1.wav", phone.Do("enter TxtCode"));
            Assert.Contains("Añadido: Tornillo 4x40", phone.Until("Añadido"));
            phone.Do("type TxtCode 999");
            Assert.Contains("sound inaCatalogNOOK_1.wav", phone.Do("enter TxtCode"));
            // The camera button first asks for the camera permission, then opens the scanner page,
            // to which the scan command hands a code.
            var camera = phone.Do("tap Btn");
            Assert.Contains("permission Camera granted", camera);
            Assert.Contains("[ZXingScannerPage]", camera);
            Assert.Contains("sound inaCatalogOK_1.wav", phone.Do("scan 8412345678912"));
            Assert.Contains("Añadido: Taco nylon 6mm", phone.Until("Taco"));
            // GridClose closes the barcode bar.
            Assert.DoesNotContain("TxtCode", phone.Do("tap GridClose"));
        }

        [Fact]
        public void ReaderSettings_AreStoredAndReopenTheBarWithThem()
        {
            using var phone = LoggedIn();
            phone.Do("tap IbScanner");
            var settings = phone.Do("tap GridSettings");
            Assert.Contains("[AppSettingsView]", settings);
            Assert.Contains("SwitchUseCamera: switch on", settings);
            Assert.Contains("sound inaCatalogOK_3.wav", phone.Do("pick PickerOk inaCatalogOK_3.wav"));
            phone.Do("tap SwitchUseCamera");
            var bar = phone.Do("tap BtnAccept");
            Assert.Contains("TxtCode: entry", bar);
            // With the camera switched off the bar has no camera button, and the sound picked in
            // the settings is kept for the next code.
            Assert.DoesNotContain("Btn: button", bar);
            phone.Do("type TxtCode 8412345678929");
            Assert.Contains("sound inaCatalogOK_3.wav", phone.Do("enter TxtCode"));
        }

        [Fact]
        public void OrderActions_OpenDownloadOrMailTheSelectedOrder()
        {
            using var phone = LoggedIn();
            phone.Do("tap IbMenu");
            phone.Do("pick LvMenuItems Mis pedidos");
            phone.Until("Pedido P-1001");
            // Tapping an order link on the page opens the Actions dialog; P-1001 and P-1002 are
            // the two orders of customer C1001.
            Assert.Contains("dialog \"Actions\" [Cancel | Save PDF | Images downloaded | Send by Mail | Download Csv]", phone.Do("web #order-P-1001"));
            // Save PDF opens the Archivo/Ver URL that the page sets when the order is clicked.
            Assert.Contains("open https://shop.example/Archivo/Ver/P-1001.pdf", phone.Do("choose Save PDF"));
            phone.Do("web #order-P-1002");
            // The images and CSV choices download files named after the order, as the server names
            // its attachments.
            Assert.Contains("download imagenes-P-1002.zip", phone.Do("choose Images downloaded") + phone.Until("download"));
            phone.Do("web #order-P-1002");
            Assert.Contains("download pedido-P-1002.csv", phone.Do("choose Download Csv") + phone.Until("csv"));
            phone.Do("web #order-P-1001");
            Assert.Contains("open mailto:", phone.Do("choose Send by Mail"));
            phone.Do("web #order-P-1001");
            var cancel = phone.Do("choose Cancel");
            // Cancel neither opens nor downloads anything.
            Assert.DoesNotContain("open ", cancel);
            Assert.DoesNotContain("download ", cancel);
        }

        [Fact]
        public void Print_StartsAnAndroidPrintJob()
        {
            using var phone = LoggedIn();
            // The print job carries the app's package name and the URL of the page printed.
            Assert.Contains("print com.calsafen.b2b Document (https://shop.example/Portal/)", phone.Do("web #btnImprimir"));
        }

        [Fact]
        public void PushRegistration_RegistersTheCustomerAndReplacesAnotherOne()
        {
            using var phone = new PhoneSession();
            phone.Until("BtnGoToAgent");
            phone.LogIn("cliente", "cliente123");
            // Logging in as a customer registers the device with tags for its customer id and
            // USER.
            Assert.Matches(@"hub register TestingNotificationHub fcm-\w+ \[C1001, USER\]", phone.Until("hub register"));
            phone.Do("tap IbMenu");
            phone.Do("pick LvMenuItems Salir");
            phone.Do("tap BtnGoToAgent");
            phone.LogIn("agente", "agente123");
            var agent = phone.Until("web https://shop.example/Agente/");
            // The agent login registers no tag for its id V300.
            Assert.DoesNotContain("[V300", agent);
            phone.Do("tap IbLogout");
            phone.Do("tap BtnGoToAgent");
            phone.LogIn("cliente2", "cliente456");
            var other = phone.Until("[C1002, USER]");
            // IndexOf gives -1 when the text is missing, which would pass the order check, so
            // Contains also requires that the unregister happened before C1002 was registered.
            Assert.True(other.IndexOf("hub unregister") < other.IndexOf("[C1002, USER]") && other.Contains("hub unregister"));
        }

        /// <summary>
        /// The message field is itself a JSON string, hence the double escaping; Push("Oferta", "")
        /// gives a message with Title Oferta, Text Texto, Tag t and an empty Url.
        /// </summary>
        static string Push(string title, string url) =>
            "push {\"message\":\"{\\\"Title\\\":\\\"" + title + "\\\",\\\"Text\\\":\\\"Texto\\\",\\\"Tag\\\":\\\"t\\\",\\\"Url\\\":\\\"" + url + "\\\"}\"}";

        [Fact]
        public void PushMessages_AreNotifiedAndShownInTheCardThatOpensTheirUrl()
        {
            using var phone = new PhoneSession();
            phone.Until("BtnGoToAgent");
            // Each notification shows the running count of messages received, here (1) and then
            // (2).
            Assert.Contains("notify Pedido enviado (1): Texto", phone.Do(Push("Pedido enviado", "/PedidosRealizados/Listar")));
            // A push without a message field neither crashes the app nor notifies.
            var foreign = phone.Do("push {\"other\":\"x\"}");
            Assert.DoesNotContain("crash", foreign);
            Assert.DoesNotContain("notify", foreign);
            Assert.Contains("notify Oferta (2): Texto", phone.Do(Push("Oferta", "")));
            phone.LogIn("cliente", "cliente123");
            // After login a card shows the stored messages one at a time, and the arrow buttons
            // step between them.
            Assert.Contains("LblCount: \"Notifications: 1 / 2\"", phone.UntilScreen("LblCount"));
            Assert.Contains("LblCount: \"Notifications: 2 / 2\"", phone.Do("tap BtnImgRight"));
            Assert.Contains("LblCount: \"Notifications: 1 / 2\"", phone.Do("tap BtnImgLeft"));
            // Accept opens the shown message's Url, here a relative path on the shop, and closes
            // the card.
            Assert.Contains("web https://shop.example/PedidosRealizados/Listar", phone.Do("tap BtnAccept") + phone.Until("Listar"));
            Assert.DoesNotContain("LblCount", phone.Do("screen"));
            phone.Do(Push("Factura", "https://shop.example/Portal/"));
            // A message pushed after the card was closed is shown on its own, as 1 of 1.
            Assert.Contains("LblCount: \"Notifications: 1 / 1\"", phone.Do("notification"));
        }

        [Fact]
        public void Keyboard_MovesTheLoginPanelUpAndBack()
        {
            using var phone = new PhoneSession();
            phone.Until("BtnGoToAgent");
            var shown = phone.Do("type EnUser cliente");
            Assert.Contains("keyboard shown", shown);
            // Showing the keyboard moves the login frame up by 20.3, and hiding it puts the frame
            // back.
            Assert.Contains("FrLogin: moved -20.3", shown);
            var hidden = phone.Do("hide-keyboard");
            Assert.Contains("keyboard hidden", hidden);
            Assert.DoesNotContain("FrLogin: moved", hidden);
        }

        [Fact]
        public void BackButton_GoesBackInTheWebHistoryAndNeverCloses()
        {
            using var phone = LoggedIn();
            phone.Do("tap IbShoppingCart");
            phone.Until("Carrito\n");
            // Back walks the web history: from Carrito to the portal, then to the login page.
            Assert.Contains(Portal, phone.Do("back") + phone.Until(Portal));
            phone.Do("back");
            Assert.Contains("BtnDoLogin", phone.Until("BtnGoToAgent"));
            var first = phone.Do("back");
            // On the first page back does not close the app; the main view stays.
            Assert.DoesNotContain("app closed", first);
            Assert.Contains("[MainView]", first);
        }

        [Fact]
        public void Links_LeaveTheAppUnlessTheyAreTheShopsOrPayment()
        {
            using var phone = LoggedIn();
            // Links leave the app with open when they go to another host, a PDF even on the shop,
            // mailto, or a new window on another host.
            Assert.Contains("open https://www.example.org/catalogo", phone.Do("web #lnkExterno"));
            Assert.Contains("open https://shop.example/docs/tarifa.pdf", phone.Do("web #lnkTarifa"));
            Assert.Contains("open mailto:pedidos@shop.example", phone.Do("web #lnkMail"));
            Assert.Contains("open https://www.example.org/ayuda", phone.Do("web #lnkVentanaExterna"));
            // A new-window link to the shop itself loads inside the app, and the payment host's
            // page loads in the web view too.
            var inside = phone.Do("web #lnkVentanaInterna");
            Assert.DoesNotContain("open ", inside);
            phone.UntilScreen("Carrito\n");
            Assert.Contains("web https://sis.redsys.es/pago", phone.Do("web #lnkPagoRedsys") + phone.Until("redsys"));
            // Two steps back lead from the payment page through Carrito to the portal.
            Assert.Contains(Portal, phone.Do("screen") + phone.Do("back") + phone.Do("back") + phone.Until(Portal));
        }

        [Fact]
        public void ErrorReports_ReachCrashesWithTheirProperties()
        {
            using var phone = new PhoneSession();
            phone.Until("BtnGoToAgent");
            phone.Do("tap BtnGoToAgent");
            phone.LogIn("agente", "agente123");
            // Logging in as the agent leads to a reported JsonReaderException, and the report must
            // carry the device's idiom and platform.
            var crash = phone.Until("crash JsonReaderException");
            Assert.Contains("Device Idiom=Phone; Runtime Platform=Android", crash);
        }
    }
}
