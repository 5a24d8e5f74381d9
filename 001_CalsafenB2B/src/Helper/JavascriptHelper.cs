/*
 * Builds JavaScript source strings for a web page to run. Each script polls with setInterval,
 * every 250 ms or 3000 ms for the login colour, until a page element or style is ready. It then
 * stops its own timer, changes the page and runs JavaScript text supplied by the caller. That
 * handler text is spliced in verbatim and runs where the script's local variables are in scope,
 * such as menu, data or codpedido. Only the login user and password are escaped before insertion.
 * Every timer is held in its own global name, so several scripts can run in one page without
 * clearing each other's interval.
 */
using System;
using Calsafen.B2B.Features.Main;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xamarin.Forms;

namespace Calsafen.B2B.Helper
{
    public static class JavascriptHelper
    {
        /// <summary>
        /// Waits until both the order PDF panel and the finished-orders list have content. It then
        /// replaces the page's global changePDFSrc function, hides the PDF panel and widens the
        /// list to full width. selectOrderHandlerString runs on each later call of changePDFSrc,
        /// with newSRC, srcObscure and codpedido in scope.
        /// </summary>
        public static string GetProcessOrdersPageScript(string selectOrderHandlerString)
        {
            var script = "var interval1 = setInterval(() => {"+
            "    var pdf = document.getElementById('TheFinishedOrderPDF');" +
            "    var orders = document.getElementById('OptionsFinishedOrders');" +
            "    if (pdf.innerHTML != '' &&" +
            "        orders.innerHTML != '')" +
            "    {" +
            "        clearInterval(interval1);" +
            "        changePDFSrc = function(newSRC, srcObscure, codpedido) { " +
            "             $('#DownloadPDF').attr('href', '/Archivo/Obtener/' + srcObscure);" +
            "             $('#EmailPDF').attr('href', 'mailto:?body= Puedes descargarte el pdf del pedido desde aquí:  \"' + window.location.origin + '/Archivo/Obtener/' + srcObscure + '\"');" +
                    $"            {selectOrderHandlerString}" +
            "        };" +
            "        pdf.style.display = 'none';" +
            "        orders.style.width = '100%';" +
            "    }" +
            "}, 250);";
            return script;
        }

        /// <summary>
        /// Waits for the first '.descargar' block, then blanks the click handlers of the first
        /// button and text inside it. Clicking the block collects the links of the selected
        /// '.multimedia.sel' items and posts them as a JSON array. onOrderSelectedHandlerString
        /// then runs with the response in data.
        /// </summary>
        public static string GetProcessOrderFilesPageScript(string onOrderSelectedHandlerString)
        {
            var script = "var interval2 = setInterval(() => {" +
            "    var divDescarga = document.getElementsByClassName('descargar');" +
            "    if (divDescarga.length != 0)" +
            "    {" +
            "        clearInterval(interval2);" +
            "        document.getElementsByClassName('descargarBtn')[0].onclick = function() {};" +
            "        document.getElementsByClassName('descargarText')[0].onclick = function() {};" +
            "        divDescarga[0].onclick = function() { " +
            "             var obj = new Array();" +
            "             $('.multimedia.sel').each(function(e) {" +
            "                 var src = $(this).children('.link')[0].href;" +
            "                 src = src.replace(window.location.origin, 'wwwroot');" +
            "                 obj.push(src);" +
            "             });" +
            "             if (obj.length == 0) return;" +
            "             $.post('/ArchivosPedido/Descargar/', JSON.stringify(obj), function(data) {"+
                $"                {onOrderSelectedHandlerString}" +
            "             });" +
            "         }" +
            "    }" +
            "}, 250);";

            return script;
        }

        /// <summary>
        /// Turns each '.Optionsbtn' in the sidebar into JSON text held in menu, with the keys type,
        /// id, text, url, visibility and imgUrl. Spans become userInfo entries, anchors become
        /// button entries with their href, and any other element is skipped. The handler string
        /// runs with menu in scope.
        /// </summary>
        public static string GetLoadMenuScript(string onMenuLoadedHandelerString)
        {
            string script = "var interval3 = setInterval(() => {" +
            "    var sidebar = document.getElementById('sidebar1');" +
            "    if (sidebar.innerHTML != '')" +
            "    {" +
            "        clearInterval(interval3);" +
            "        var buttons = sidebar.getElementsByClassName('Optionsbtn');" +
            "        var menu = '[';" +
            "        for (i = 0; i < buttons.length; i++)" +
            "        {" +
            "            var currentButton = buttons[i];" +
            "            if (currentButton.constructor.name == 'HTMLSpanElement')" +
            "            {" +
            "                menu = menu + '{';" +
            "                menu = menu + '\"type\":\"userInfo\",';" +
            "            }" +
            "            else if (currentButton.constructor.name == 'HTMLAnchorElement')" +
            "            {" +
            "                menu = menu + '{';" +
            "                menu = menu + '\"type\":\"button\",';" +
            "                menu = menu + '\"url\":\"' + currentButton.href + '\",';" +
            "            }" +
            "            else" +
            "            {" +
            "                continue;" +
            "            }" +
            "            menu = menu + '\"id\":\"' + currentButton.id + '\",';" +
            "            menu = menu + '\"text\":\"' + currentButton.getElementsByClassName('data')[0].innerHTML + '\",';" +
            "            menu = menu + '\"visibility\":\"' + currentButton.style.display + '\",';" +
            "            var img = currentButton.getElementsByClassName('buttonImage')[0];" +
            "            style = img.currentStyle || window.getComputedStyle(img, false);";

            // The platform is checked when the string is built, not in the page. slice(4, -1)
            // strips 'url(' and ')': url("x.png") gives "x.png" with its quotes kept.
            if (Device.RuntimePlatform == "UWP")
            {
                // The UWP branch wraps the sliced value in quotes itself.
                script += "            menu = menu + '\"imgUrl\":\"' + style.backgroundImage.slice(4, -1) + '\"';";
            }
            else
            {
                // The value goes in unquoted, so it must already carry its own quotes to form a
                // valid JSON string.
                script += "            menu = menu + '\"imgUrl\":' + style.backgroundImage.slice(4, -1);";
            }
            // The comma test uses the raw index, so a skipped last element would leave a trailing
            // comma; it is dropped before the closing bracket.
            script +=
            "            menu = menu + '}';" +
            "            if (i < buttons.length - 1)" +
            "            {" +
            "                menu = menu + ',';" +
            "            }" +
            "        }" +
            "        menu = menu.replace(/,$/, '') + ']';" +
            "        " + onMenuLoadedHandelerString +
            "    }" +
            "}, 250);";
            return script;
        }

        /// <summary>
        /// Picks the page's login function by mode. If the mode matches none of the three, no login
        /// call is inserted.
        /// </summary>
        public static string GetDoLoginScript(LoginMode mode, string user, string password, string onLoginError)
        {
            var userLogin = string.Empty;
            if (mode == LoginMode.Admin)
            {
                userLogin = "loginAdmin();";
            }
            if (mode == LoginMode.Agent)
            {
                userLogin = "loginAgent();";
            }
            if (mode == LoginMode.User)
            {
                userLogin = "loginUser();";
            }

            // Any error, such as the form fields not existing yet, is swallowed before
            // clearInterval runs, so the outer timer retries every 250 ms until the fields can be
            // filled.
            var script = "var interval4 = setInterval(() => {"+
            "	try { "+
            "	document.getElementById('error').innerHTML = '';"+
            "	document.getElementById('usuario').value=" + JsonConvert.ToString(user, '\'') + ";"+
            "	document.getElementById('contraseña').value=" + JsonConvert.ToString(password, '\'') + ";"+
            "	document.getElementById('error').innerHTML = '';"+
            "		clearInterval(interval4);"+
            "		var interval4_1 = null;"+
            "		interval4_1 = setInterval(checkLogin, 100);"+
            "	" + userLogin +
            "		function checkLogin() {"+
            "			if (document.getElementById('error').innerHTML != '') {"+
            "				clearInterval(interval4_1); " +
            "			" + onLoginError +
            "			}"+
            "		}"+
            "	}"+
            "	catch (err) {}"+
            "}, 250);";
            return script;
        }

        /// <summary>
        /// Reads the IDCliente element's content into userId and runs the handler with it in scope,
        /// after which the timer stops.
        /// </summary>
        public static string GetLoadUserIdScript(string onUserIdLoadedHandlerString)
        {
            var script = "var interval5 = setInterval(() => {" +
                "    var userId = document.getElementById('IDCliente').innerHTML;" +
                "    if (userId != null)" +
                "    {" +
                "        clearInterval(interval5);" +
                 $"        {onUserIdLoadedHandlerString}" +
                "    }" +
                "}, 250);";
            return script;
        }

        /// <summary>
        /// iteration is appended to the timer's name so repeated calls get distinct intervals. An
        /// 'rgb(...)' background becomes hex in the global colorLogin: 'rgb(5, 128, 255)' gives
        /// '#0580ff', single digits padded with '0'. Other colour forms leave colorLogin unchanged.
        /// </summary>
        public static string GetButtonLoginColor(string onColorLoginHandlerString, string iteration)
        {
            var script = "var interval6_" + iteration + " = setInterval(() =>" +
                "	{" +
                "    var temp = getComputedStyle(document.getElementById('btnLogin')).backgroundColor;" +
                "    if (temp != null)" +
                "    {" +
                "		if(temp.charAt(0)=='r')" +
                "		{" +
                "			temp=temp.replace('rgb(','').replace(')','').split(',');" +
                "	        var r=parseInt(temp[0], 10).toString(16);" +
                "		    var g=parseInt(temp[1], 10).toString(16);" +
                "			var b=parseInt(temp[2], 10).toString(16);" +
                "			r=r.length==1?'0'+r:r; g=g.length==1?'0'+g:g; b=b.length==1?'0'+b:b;" +
                "			var colHex = '#'+r+g+b;" +
                "			colorLogin = colHex;" +
                "		}" +
                "        clearInterval(interval6_" + iteration + ");" +
                $"        {onColorLoginHandlerString}" +
                "    }" +
                "}, 3000);";
            return script;
        }

        /// <summary>
        /// The handler runs with image holding the page's --img-global-logo custom property.
        /// </summary>
        public static string GetLoginImageClient(string onImageHandlerString)
        {
            var script = "var interval7 = setInterval(() => {" +
                "    var image = getComputedStyle(document.documentElement).getPropertyValue('--img-global-logo');" +
                "    if (image != null)" +
                "    {" +
                "		clearInterval(interval7);" +
                $"       {onImageHandlerString}" +
                "    }" +
                "}, 250);";
            return script;
        }

        /// <summary>
        /// Works like GetLoginImageClient, but reads --img-login-logo.
        /// </summary>
        public static string GetLoginImage(string onImageHandlerString)
        {
            var script = "var interval8 = setInterval(() => {" +
                "    var image = getComputedStyle(document.documentElement).getPropertyValue('--img-login-logo');" +
                "    if (image != null)" +
                "    {" +
                "		clearInterval(interval8);" +
                $"       {onImageHandlerString}" +
                "    }" +
                "}, 250);";
            return script;
        }

        /// <summary>
        /// Waits until the btnLogin element exists, then calls the page's userMode() once.
        /// SetAgentMode and SetAdminMode follow the same pattern with agentMode() and adminMode().
        /// </summary>
        public static string SetUserMode()
        {
            var script = "var interval9 = setInterval(() => {"+
                "	var result = document.getElementById('btnLogin');" +
                "    if (result != null)" +
                "    {" +
                "		userMode();" +
                "		clearInterval(interval9);" +
                "    }" +
                "}, 250);";
            return script;
        }

        public static string SetAgentMode()
        {
            var script = "var interval10 = setInterval(() => {" +
                "	var result = document.getElementById('btnLogin');" +
                "    if (result != null)" +
                "    {" +
                "		agentMode();" +
                "		clearInterval(interval10);" +
                "    }" +
                "}, 250);";
            return script;
        }

        public static string SetAdminMode()
        {
            var script = "var interval11 = setInterval(() => {" +
                "	var result = document.getElementById('btnLogin');" +
                "    if (result != null)" +
                "    {" +
                "		adminMode();" +
                "		clearInterval(interval11);" +
                "    }" +
                "}, 250);";
            return script;
        }
    }
}
