// Stand-in for the shop's web site at CommonKeys.BaseUrl: a small real site on 127.0.0.1 over
// HTTPS (with a certificate it makes) with the login page, the panels, the portal with its side
// menu, scanner and print button, the orders page with its downloads, and the register, password,
// guest and logout pages that the app's scripts and renderers use. Accounts, products and orders
// are listed in stubs/README.md.
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Shop
{
    public record Account(string User, string Password, string Panel, string CustomerId, string Name);

    public record Product(string Code, string Name);

    public record Order(string Number, string CustomerId, string Key);

    public sealed class ShopServer : IAsyncDisposable
    {
        public const string Host = "shop.example";
        const string SessionCookie = "B2BSESSION";
        const string WrongLogin = "Usuario o contraseña incorrectos";

        public static readonly Account[] Accounts =
        {
            new Account("cliente", "cliente123", "user", "C1001", "Ferretería López"),
            new Account("cliente2", "cliente456", "user", "C1002", "Suministros Norte"),
            new Account("admin", "admin123", "admin", "a900", "Administración"),
            new Account("agente", "agente123", "agent", "V300", "Agente Comercial"),
        };

        public static readonly Product[] Products =
        {
            new Product("8412345678905", "Tornillo 4x40"),
            new Product("8412345678912", "Taco nylon 6mm"),
            new Product("8412345678929", "Broca 8mm"),
        };

        public static readonly Order[] Orders =
        {
            new Order("P-1001", "C1001", "K7F3A1"),
            new Order("P-1002", "C1001", "K9B2C4"),
            new Order("P-2001", "C1002", "K1D5E8"),
        };

        readonly WebApplication app;
        readonly ConcurrentDictionary<string, Account> sessions = new ConcurrentDictionary<string, Account>();

        ShopServer(WebApplication app) => this.app = app;

        public int Port { get; private set; }

        /// <summary>Chromium's rule that sends the shop's host name to this server.</summary>
        public string HostResolverRules => $"MAP {Host}:443 127.0.0.1:{Port}, MAP {PaymentHost}:443 127.0.0.1:{Port}";

        /// <summary>The payment gateway's host, which this server also answers (its /pago page).</summary>
        public const string PaymentHost = "sis.redsys.es";

        public static async Task<ShopServer> StartAsync(int port = 0)
        {
            var builder = WebApplication.CreateSlimBuilder();
            builder.Logging.ClearProviders();
            var certificate = CreateCertificate();
            builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, port, l => l.UseHttps(certificate)));
            var app = builder.Build();
            var shop = new ShopServer(app);
            shop.Map();
            await app.StartAsync();
            var address = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>().Addresses.First();
            shop.Port = new Uri(address).Port;
            return shop;
        }

        public async ValueTask DisposeAsync() => await app.DisposeAsync();

        static X509Certificate2 CreateCertificate()
        {
            using var rsa = RSA.Create(2048);
            var request = new CertificateRequest($"CN={Host}", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            var names = new SubjectAlternativeNameBuilder();
            names.AddDnsName(Host);
            request.CertificateExtensions.Add(names.Build());
            using var certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
            return X509CertificateLoader.LoadPkcs12(certificate.Export(X509ContentType.Pfx), null);
        }

        Account Session(HttpContext context) =>
            context.Request.Cookies.TryGetValue(SessionCookie, out var id) && sessions.TryGetValue(id, out var account) ? account : null;

        static IResult Html(string body) => Results.Content(body, "text/html; charset=utf-8");

        static IResult Attachment(string name, string type, string content) =>
            Results.File(Encoding.UTF8.GetBytes(content), type, name);

        void Map()
        {
            app.MapGet("/", (HttpContext c) => Html(LoginPage));

            app.MapPost("/Login", async (HttpContext c) =>
            {
                var form = await c.Request.ReadFormAsync();
                var account = Accounts.FirstOrDefault(a => a.User == form["usuario"] && a.Password == form["password"] && a.Panel == form["mode"]);
                if (account == null) return Results.Json(new { ok = false, error = WrongLogin });
                var id = Guid.NewGuid().ToString("N");
                sessions[id] = account;
                c.Response.Cookies.Append(SessionCookie, id, new CookieOptions { Path = "/", HttpOnly = true, Secure = true });
                return Results.Json(new { ok = true, url = PanelUrl(account) });
            });

            app.MapGet("/Portal/{section?}", (HttpContext c, string section) =>
                Session(c) is Account a && a.Panel == "user" ? Html(PortalPage(a, section)) : Results.Redirect("/"));
            app.MapGet("/Admin/", (HttpContext c) =>
                Session(c) is Account a && a.Panel == "admin" ? Html(PanelPage(a, "Panel de administración")) : Results.Redirect("/"));
            app.MapGet("/Agente/", (HttpContext c) =>
                Session(c) is Account a && a.Panel == "agent" ? Html(PanelPage(a, "Panel de agente", AgentMenu)) : Results.Redirect("/"));

            app.MapGet("/PedidosRealizados/Listar", (HttpContext c) =>
                Session(c) is Account a ? Html(OrdersPage(a)) : Results.Redirect("/"));
            // The zip, CSV and PDF routes send a few bytes of text under the declared file type,
            // not a valid zip archive or PDF document, and the CSV body is the same line for every
            // pedido, which only names the file.
            app.MapGet("/PedidosRealizados/Imagenes", (HttpContext c, string pedido) =>
                Attachment($"imagenes-{pedido}.zip", "application/zip", "images of " + pedido));
            app.MapGet("/PedidosRealizados/Csv", (HttpContext c, string pedido) =>
                Attachment($"pedido-{pedido}.csv", "text/csv", "codigo;cantidad\n8412345678905;10\n"));
            app.MapGet("/Archivo/Obtener/{key}", (string key) =>
                Orders.FirstOrDefault(o => o.Key == key) is Order o ? Attachment($"{o.Number}.pdf", "application/pdf", "%PDF-1.4 " + o.Number) : Results.NotFound());
            app.MapGet("/Archivo/Ver/{name}", (string name) => Results.File(Encoding.UTF8.GetBytes("%PDF-1.4 " + name), "application/pdf"));
            app.MapGet("/docs/{name}", (string name) => Results.File(Encoding.UTF8.GetBytes("%PDF-1.4 " + name), "application/pdf"));

            // A static page on the payment host; unlike the Redsys gateway it answers for, it
            // takes no card data and makes no payment.
            app.MapGet("/pago", () => Html(SimplePage("Pasarela de pago", "<p>Pago con tarjeta</p>")));
            app.MapGet("/RegistroCliente/", () => Html(SimplePage("Registro de cliente", "<form><input id='nif' placeholder='NIF'><button>Enviar solicitud</button></form>")));
            app.MapGet("/Generar/", () => Html(SimplePage("Generar contraseña", "<form><input id='email' placeholder='Email'><button>Generar</button></form>")));
            app.MapGet("/Usuario/NoCliente/{token}", (string token) =>
                Regex.IsMatch(token, "^[0-9A-F]{32}$")
                    ? Html(SimplePage("Catálogo para no clientes", "<p>Acceso de invitado del día.</p>"))
                    : Results.NotFound());
            app.MapGet("/Usuario/LogOut/", (HttpContext c) =>
            {
                if (c.Request.Cookies.TryGetValue(SessionCookie, out var id)) sessions.TryRemove(id, out _);
                c.Response.Cookies.Delete(SessionCookie);
                return Results.Redirect("/");
            });

            // Every image name gets one fixed picture, an SVG when the name ends in .svg and a PNG
            // otherwise, whatever file the name asks for.
            app.MapGet("/img/{name}", (string name) => name.EndsWith(".svg")
                ? Results.Content("<svg xmlns='http://www.w3.org/2000/svg' width='16' height='16'><rect width='16' height='16'/></svg>", "image/svg+xml")
                : Results.File(Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mNkYPhfDwAChwGA60e6kgAAAABJRU5ErkJggg=="), "image/png"));
        }

        static string PanelUrl(Account account) =>
            account.Panel == "admin" ? "/Admin/" : account.Panel == "agent" ? "/Agente/" : "/Portal/";

        const string Style = """
            <style>
              :root { --img-login-logo: url("./img/logo.png"); --img-global-logo: url("./img/cliente.svg"); }
              #btnLogin { background-color: rgb(79, 134, 147); }
              .buttonImage { display: inline-block; width: 16px; height: 16px; background-image: url("/img/menu.svg"); }
            </style>
            """;

        static readonly string LoginPage = """
            <!DOCTYPE html><html><head><meta charset="utf-8"><title>Calsafen B2B</title>
            """ + Style + """
            </head><body class="user">
            <h1 id="User">Acceso clientes</h1>
            <a id="Admin" href="javascript:adminMode()">Administración</a>
            <a id="Agent" href="javascript:agentMode()">Agentes</a>
            <a id="Registro" href="/RegistroCliente/">Registro</a>
            <a id="GenerarContrasenya" href="/Generar/">Generar contraseña</a>
            <input id="usuario"><input id="contraseña" type="password">
            <button id="btnLogin" type="button" onclick="login()">Entrar</button>
            <div id="error"></div>
            <script>
              var mode = 'user';
              function setMode(m, color) { mode = m; document.body.className = m; document.getElementById('btnLogin').style.backgroundColor = color; }
              function userMode() { setMode('user', 'rgb(79, 134, 147)'); }
              function adminMode() { setMode('admin', 'rgb(163, 123, 110)'); }
              function agentMode() { setMode('agent', 'rgb(110, 123, 163)'); }
              function loginUser() { login('user'); }
              function loginAdmin() { login('admin'); }
              function loginAgent() { login('agent'); }
              function login(m) {
                var body = new URLSearchParams({ usuario: document.getElementById('usuario').value, password: document.getElementById('contraseña').value, mode: m || mode });
                fetch('/Login', { method: 'POST', body: body }).then(r => r.json()).then(d => {
                  if (d.ok) location.href = d.url; else document.getElementById('error').innerHTML = d.error;
                });
              }
            </script></body></html>
            """;

        static string SimplePage(string title, string body) =>
            $"<!DOCTYPE html><html><head><meta charset='utf-8'><title>{title}</title></head><body><h1>{title}</h1>{body}<a href='/'>Volver</a></body></html>";

        /// <summary>The agent's side menu; its "Clientes" entry has no icon.</summary>
        const string AgentMenu = """
            <div id="sidebar1">
              <a class="Optionsbtn" id="OptionClientes" href="/Agente/"><span class="data">Clientes</span><span class="buttonImage" style="background-image: none"></span></a>
            </div>
            """;

        static string PanelPage(Account account, string title, string menu = "") => $$"""
            <!DOCTYPE html><html><head><meta charset="utf-8"><title>{{title}}</title>{{Style}}</head><body>{{menu}}
            <h1>{{title}}</h1><p>{{account.Name}}</p><span id="IDCliente">{{account.CustomerId}}</span>
            <a id="OptionExit" href="/Usuario/LogOut/">Salir</a>
            </body></html>
            """;

        static string PortalPage(Account account, string section)
        {
            var content = section == "Carrito" ? "<h2>Carrito</h2>" : section == "Buscar" ? "<h2>Buscar productos</h2>" : "<h2>Inicio</h2>";
            var products = string.Join(",", Products.Select(p => $"'{p.Code}': '{p.Name}'"));
            return $$"""
            <!DOCTYPE html><html><head><meta charset="utf-8"><title>Portal</title>{{Style}}</head><body>
            <div id="sidebar1">
              <span class="Optionsbtn" id="OptionCliente"><span class="data">{{account.Name}}</span><span class="buttonImage"></span></span>
              <a class="Optionsbtn" id="OptionInicio" href="/Portal/"><span class="data">Inicio</span><span class="buttonImage"></span></a>
              <a class="Optionsbtn" id="OptionPedidos" href="/PedidosRealizados/Listar"><span class="data">Mis pedidos</span><span class="buttonImage"></span></a>
              <a class="Optionsbtn" id="OptionOfertas" href="/Portal/Ofertas" style="display: none"><span class="data">Ofertas</span><span class="buttonImage"></span></a>
              <a class="Optionsbtn" id="OptionExit" href="/Usuario/LogOut/"><span class="data">Salir</span><span class="buttonImage"></span></a>
            </div>
            <span id="IDCliente">{{account.CustomerId}}</span>
            <a id="logocabecera" href="/Portal/">Calsafen</a>
            <a id="botonbuscar" href="/Portal/Buscar">Buscar</a>
            <a id="botoncarrito" href="/Portal/Carrito">Carrito</a>
            {{content}}
            <p id="scanned"></p>
            <button id="btnImprimir" onclick="window.print()">Imprimir</button>
            <a id="lnkExterno" href="https://www.example.org/catalogo">Catálogo del fabricante</a>
            <a id="lnkTarifa" href="/docs/tarifa.pdf">Tarifa PDF</a>
            <a id="lnkMail" href="mailto:pedidos@shop.example">Escríbenos</a>
            <a id="lnkVentanaExterna" href="https://www.example.org/ayuda" target="_blank">Ayuda (ventana nueva)</a>
            <a id="lnkVentanaInterna" href="/Portal/Carrito" target="_blank">Carrito (ventana nueva)</a>
            <a id="lnkPagoRedsys" href="https://sis.redsys.es/pago">Pagar</a>
            <script>
              var products = { {{products}} };
              function cdbScanner(code, fast) {
                var name = products[code];
                document.getElementById('scanned').innerHTML = name ? 'Añadido: ' + name + (fast ? ' (rápido)' : '') : 'Código no encontrado: ' + code;
                return !!name;
              }
            </script></body></html>
            """;
        }

        static string OrdersPage(Account account)
        {
            var orders = string.Join("", Orders.Where(o => o.CustomerId == account.CustomerId).Select(o =>
                $"<a class='order' id='order-{o.Number}' href='#' onclick=\"changePDFSrc('Archivo/Ver/{o.Number}.pdf', '{o.Key}', '{o.Number}'); return false;\">Pedido {o.Number}</a>"));
            return $$"""
            <!DOCTYPE html><html><head><meta charset="utf-8"><title>Pedidos</title></head><body>
            <h1>Mis pedidos</h1>
            <div id="OptionsFinishedOrders">{{orders}}</div>
            <div id="TheFinishedOrderPDF"><iframe id="pdfFrame"></iframe></div>
            <a id="DownloadPDF" href="#">Descargar PDF</a>
            <a id="EmailPDF" href="#">Enviar por email</a>
            <a id="ImagesPDF" href="#">Imágenes</a>
            <a id="DescargarCSV" href="#">CSV</a>
            <script>
              function $(selector) {
                var elements = typeof selector === 'string' ? Array.from(document.querySelectorAll(selector)) : [selector];
                return { attr: function (name, value) { elements.forEach(e => e.setAttribute(name, value)); return this; } };
              }
              function changePDFSrc(newSRC, srcObscure, codpedido) {
                document.getElementById('pdfFrame').src = '/' + newSRC;
                $('#DownloadPDF').attr('href', '/Archivo/Obtener/' + srcObscure);
              }
              document.addEventListener('click', function (e) {
                var order = e.target.closest('.order');
                if (!order) return;
                var number = order.id.substring(6);
                $('#ImagesPDF').attr('href', '/PedidosRealizados/Imagenes?pedido=' + number);
                $('#DescargarCSV').attr('href', '/PedidosRealizados/Csv?pedido=' + number);
              }, true);
            </script></body></html>
            """;
        }
    }
}
