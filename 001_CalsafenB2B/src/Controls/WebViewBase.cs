/*
 * Web view for the shop site that builds page URLs from the shared base address and names page
 * element ids. Its On... methods raise matching events, such as menu, order, user id, colour and
 * image loads. Its own Navigating and Navigated events replace the base ones. Base navigation is
 * forwarded to them, and OnNavigating, OnNavigatedDone and OnNavigationFailed raise them for a
 * given URL. IsExternalUrl and IsActionUrl classify links, and EvaluateJavaScriptAsync adapts
 * script calls to each platform.
 */
using System;
using System.Threading.Tasks;
using Calsafen.B2B.Base;
using Calsafen.B2B.Features.Main;
using Calsafen.B2B.Model;
using Calsafen.B2B.Services;
using Calsafen.B2B.Services.Dependency;
using Xamarin.Forms;

namespace Calsafen.B2B.Controls
{
    public class WebViewBase : WebView
    {
        public static string BASE_URL => CommonKeys.BaseUrl;
		/// <summary>
		/// SPECIFIC_ORDER_URL differs from this only by a trailing '?'.
		/// </summary>
		public static string ORDERS_URL => CommonKeys.BaseUrl + "PedidosRealizados/Listar";
		public static string SPECIFIC_ORDER_URL => CommonKeys.BaseUrl + "PedidosRealizados/Listar?";
        public static string ORDER_FILES_URL => CommonKeys.BaseUrl + "archivospedido/";
        public static string REGISTER_URL => CommonKeys.BaseUrl + "RegistroCliente/";
        public static string FORGOTTEN_PASSWORD_URL => CommonKeys.BaseUrl + "Generar/";
        public static string NOCLIENTE_URL => CommonKeys.BaseUrl + "Usuario/NoCliente/";
        public static string LOGOUT_URL => CommonKeys.BaseUrl + "Usuario/LogOut/";

        /// <summary>
        /// These are plain element identifier strings, unlike the URL properties above.
        /// </summary>
        public static string HOME_BUTTON_ID => "logocabecera";
        public static string SEARCH_BUTTON_ID => "botonbuscar";
        public static string CART_BUTTON_ID => "botoncarrito";
        public static string SCANNER_BUTTON_ID => "botonscanner";
        public static string LOGOUT_BUTTON_ID => "OptionExit";

        bool isDownloadingFiles;
        /// <summary>
        /// The setter raises PropertyChanged on every assignment, even when the value is unchanged,
        /// so bindings refresh each time.
        /// </summary>
        public bool IsDownloadingFiles
        {
            get { return isDownloadingFiles; }
            set
            {
                isDownloadingFiles = value;
                OnPropertyChanged("IsDownloadingFiles");
            }
        }

        private bool isBusy;
        /// <summary>
        /// Uses the same always-notify setter as IsDownloadingFiles.
        /// </summary>
        public bool IsBusy
        {
            get { return isBusy; }
            set
            {
                isBusy = value;
                OnPropertyChanged("IsBusy");
            }
        }

        public WebViewBase()
        {
            isDownloadingFiles = false;
            // The base events are forwarded to this class's own events, so subscribers get native
            // and manually raised navigation in one place.
            base.Navigating += WebView_Navigating;
            base.Navigated += WebView_Navigated;
        }

        /// <summary>
        /// The 'new' modifier hides the base event. Code that holds the control as a plain WebView
        /// subscribes to the base event, which still fires, but manual OnNavigating calls reach
        /// only this one.
        /// </summary>
        public new event EventHandler<WebNavigatingEventArgs> Navigating;

        public new event EventHandler<WebNavigatedEventArgs> Navigated;

        public event EventHandler<string> MenuLoaded;

        public event EventHandler<string> OrderSelected;

        public event EventHandler<string> PrintingError;

        public event EventHandler<string> UserIdLoaded;

        public event EventHandler<string> ColorLoginButtonLoaded;

        public event EventHandler<string> ImageClientLoaded;

        public event EventHandler<string> ImageLoginLoaded;

        /// <summary>
        /// These are public delegate fields. Nothing in this class invokes them, and they stay null
        /// until set from outside.
        /// </summary>
        public Action LoadMenu;

		public Action<string> ClickElement;

        public Action<OrderActions, string> ExecuteOrderAction;

        public Action LoadUserId;

		public Action<string> LoadColorLoginButton;

		public Action LoadImageLogin;

		public Action LoadImageClient;

        /// <summary>
        /// Hides the base method, so only calls made through this type get the platform handling.
        /// Android and iOS receive the script with a 'javascript: ' prefix, and iOS also runs it on
        /// the main thread; any other platform gets it unchanged.
        /// </summary>
        public new Task<string> EvaluateJavaScriptAsync(string javascript)
        {
            if (Device.RuntimePlatform == Device.Android)
            {
                return base.EvaluateJavaScriptAsync("javascript: " + javascript);
            }

            if (Device.RuntimePlatform == Device.iOS)
            {
                return Device.InvokeOnMainThreadAsync(async () =>
                {
                    return await base.EvaluateJavaScriptAsync("javascript: " + javascript);
                });
            }

            return base.EvaluateJavaScriptAsync(javascript);
        }

        public void OnNavigating(string url)
        {
            // Navigation events raised by hand carry a null source, NewPage as their kind, and the
            // given URL.
            Navigating?.Invoke(this, new WebNavigatingEventArgs(WebNavigationEvent.NewPage, null, url));
        }

        public void OnNavigatedDone(string url)
        {
            Navigated?.Invoke(this, new WebNavigatedEventArgs(WebNavigationEvent.NewPage, null, url, WebNavigationResult.Success));
        }

        public void OnNavigationFailed(string url)
        {
            Navigated?.Invoke(this, new WebNavigatedEventArgs(WebNavigationEvent.NewPage, null, url, WebNavigationResult.Failure));
        }

        public void OnMenuLoaded(string jsonMenu)
        {
            MenuLoaded?.Invoke(this, jsonMenu);
        }

        public void OnOrderSelected(string orderUrl)
        {
            OrderSelected?.Invoke(this, orderUrl);
        }

        /// <summary>
        /// notSupported wins when both flags are true, and no event is raised when both are false.
        /// The messages come from the localized resource strings.
        /// </summary>
        public void OnPrintingError(bool notSupported, bool error)
        {
            if (notSupported)
            {
                PrintingError?.Invoke(this, Calsafen.B2B.Resources.Strings.NotSupportedAction);
            }
            else if (error)
            {
                PrintingError?.Invoke(this, Calsafen.B2B.Resources.Strings.PrintingError);
            }
        }

        public void OnUserIdLoaded(string userId)
        {
            UserIdLoaded?.Invoke(this, userId);
        }

		public void OnColorLoginButtonLoaded(string color)
		{
			ColorLoginButtonLoaded?.Invoke(this, color);
		}

		public void OnImageClientLoaded(string image)
		{
			ImageClientLoaded?.Invoke(this, image);
		}

		public void OnImageLoginLoaded(string image)
		{
			ImageLoginLoaded?.Invoke(this, image);
		}

        public bool IsExternalUrl(string url)
        {
            // url must not be null, because ToLowerInvariant would throw.
            string urlLower = url.ToLowerInvariant();

            if (urlLower.EndsWith(".pdf") ||
                urlLower.EndsWith(".mp4") ||
                urlLower.EndsWith(".xls") ||
                urlLower.EndsWith(".xlsx") ||
                urlLower.EndsWith(".gif") ||
                urlLower.EndsWith(".png") ||
                urlLower.EndsWith(".jpg") ||
                urlLower.EndsWith(".bmp") ||
                urlLower.EndsWith(".doc") ||
                urlLower.EndsWith(".docx") ||
                urlLower.EndsWith(".txt") ||
                urlLower.EndsWith(".rtf") ||
                urlLower.EndsWith(".ppt") ||
                urlLower.EndsWith(".pptx") ||
                urlLower.EndsWith(".csv") ||
                urlLower.EndsWith(".zip") ||
                urlLower.EndsWith(".rar") ||
                (urlLower.StartsWith("www.") || urlLower.StartsWith("http:") || urlLower.StartsWith("https:"))
                 && !urlLower.StartsWith(BASE_URL)
                 && !urlLower.StartsWith("https://www.google.com/recaptcha")
                 && !urlLower.StartsWith("https://sis.redsys.es/")
                 && !urlLower.StartsWith("https://sas.redsys.es/")
                 && !urlLower.StartsWith("https://www.paypal.com"))
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        public bool IsActionUrl(string url)
        {
            // Only the mailto: scheme counts, and the check ignores case.
            if (url.ToLowerInvariant().StartsWith("mailto:"))
            {
                return true;
            }
            else
            {
                return false;
            }
        }

		void WebView_Navigated(object sender, WebNavigatedEventArgs e)
		{
            Navigated?.Invoke(this, e);
		}

		void WebView_Navigating(object sender, WebNavigatingEventArgs e)
		{
			Navigating?.Invoke(this, e);
		}
    }

}
