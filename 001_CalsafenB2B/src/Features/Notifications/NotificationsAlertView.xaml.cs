/*
 * Pages through notifications stored as JSON in secure storage, showing one at a time with its
 * title, text and a position counter, and on accept hides itself, points the wrapped web view at a
 * notification URL and empties the stored list. ShowNotificationsAsync has to run first, because
 * it keeps the web view, loads the list that the move and navigation methods index into, and sets
 * NotificationShown. The move methods find the current position from NotificationShown. On
 * non-phone idioms text buttons drive paging and the width follows half of ParentWidth, while
 * phones use the image buttons.
 */
namespace Calsafen.B2B.Features.Notifications
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Reactive;
    using System.Threading.Tasks;
    using Calsafen.B2B.Base;
    using Calsafen.B2B.Resources;
    using Calsafen.B2B.Services.Dependency;
    using Calsafen.B2B.Services.Notifications;
    using Newtonsoft.Json;
    using ReactiveUI;
    using Xamarin.Essentials;
    using Xamarin.Forms;
    using Xamarin.Forms.PlatformConfiguration.WindowsSpecific;
    using Xamarin.Forms.Xaml;
    using WebView = Xamarin.Forms.WebView;

    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class NotificationsAlertView : Frame
    {

        /// <summary>
        /// Bindable property notification shown on screen
        /// </summary>
        public static readonly BindableProperty NotificationShownProperty =
            BindableProperty.Create(
                nameof(NotificationShown),
                typeof(NotificationReceived),
                typeof(NotificationsAlertView),
                default(NotificationReceived),
                BindingMode.OneWay);

        /// <summary>
        /// Bindable property parent width
        /// </summary>
        public static readonly BindableProperty ParentWidthProperty =
            BindableProperty.Create(
                nameof(ParentWidth),
                typeof(double),
                typeof(NotificationsAlertView),
                null,
                BindingMode.OneWay,
                propertyChanged: ParentWidthPropertyChanged);

        /// <summary>
        /// Notifications service
        /// </summary>
        private readonly INotificationsService notificationsService;

        /// <summary>
        /// Web view
        /// </summary>
        private WebView webView;

        /// <summary>
        /// Notifications
        /// </summary>
        private List<NotificationReceived> notifications;

        /// <summary>
        /// Initializes a new instance of the <see cref="NotificationsAlertView"/> class.
        /// </summary>
        public NotificationsAlertView()
        {
            // This sets the image directory on the whole application, not just this view, and it
            // runs again each time the view is constructed.
            Xamarin.Forms.Application.Current.On<Xamarin.Forms.PlatformConfiguration.Windows>().SetImageDirectory("Assets");
            this.notificationsService = CustomDependencyService.Instance.Get<INotificationsService>();

            this.InitializeComponent();

            // Non-phone idioms show the text buttons, hide the image buttons and drop the frame
            // margin. Phones keep the XAML visibility and only wire the image buttons. Both sets
            // call the same move methods.
            if (Device.Idiom != TargetIdiom.Phone)
            {
                this.BtnLeft.IsVisible = true;
                this.BtnRight.IsVisible = true;
                this.BtnImgLeft.IsVisible = false;
                this.BtnImgRight.IsVisible = false;
                this.Margin = 0;

                this.BtnLeft.Command = ReactiveCommand.CreateFromTask(this.MoveToLeft);
                this.BtnRight.Command = ReactiveCommand.CreateFromTask(this.MoveToRigth);
            }
            else
            {
                this.BtnImgLeft.Command = ReactiveCommand.CreateFromTask(this.MoveToLeft);
                this.BtnImgRight.Command = ReactiveCommand.CreateFromTask(this.MoveToRigth);
            }

            // The command is kept in a public property as well as being bound to the button.
            this.BtnAcceptCommand = ReactiveCommand.CreateFromTask(this.BtnAcceptCommandExecuteAsync);
            this.BtnAccept.Command = this.BtnAcceptCommand;
        }

        /// <summary>
        /// Gets go button command
        /// </summary>
        public ReactiveCommand<Unit, Unit> BtnAcceptCommand { get; }

        /// <summary>
        /// Gets or sets notification shown wrapped in Notificacions alert View
        /// </summary>
        public NotificationReceived NotificationShown
        {
            get { return (NotificationReceived)this.GetValue(NotificationShownProperty); }
            set { this.SetValue(NotificationShownProperty, value); }
        }

        /// <summary>
        /// Gets or sets parent width
        /// </summary>
        public double ParentWidth
        {
            get { return (double)this.GetValue(ParentWidthProperty); }
            set { this.SetValue(ParentWidthProperty, value); }
        }

        /// <summary>
        /// paretn width property changed
        /// </summary>
        /// <param name="bindable">bindable</param>
        /// <param name="oldValue">old value</param>
        /// <param name="newValue">new value</param>
        private static void ParentWidthPropertyChanged(BindableObject bindable, object oldValue, object newValue)
        {
            // Only non-phone idioms resize. For example, a ParentWidth of 800 gives a WidthRequest
            // of 400.
            if (Device.Idiom != TargetIdiom.Phone)
            {
                (bindable as NotificationsAlertView).WidthRequest = (double)newValue / 2;
            }
        }

        /// <summary>
        /// Move to previous notification
        /// </summary>
        /// <returns>Returns the task of move notification</returns>
        public async Task MoveToLeft()
        {
            // The position comes from searching the loaded list for the shown item. If it is not
            // found, IndexOf gives -1, and like index 0 this fails the guard, so nothing moves.
            var actual = this.notifications.IndexOf(this.NotificationShown);
            if (actual > 0)
            {
                // Move content to left
                await Task.WhenAll(
                    this.LblTitle.FadeTo(0, 250),
                    this.LblTitle.TranslateTo(100, 0, 250),
                    this.LblText.FadeTo(0, 250),
                    this.LblText.TranslateTo(100, 0, 250));

                var notification = this.notifications[actual - 1];

                // Update labels
                this.LblTitle.Text = notification.Title;
                this.LblText.Text = notification.Text;
                // The previous item sits at actual - 1, so its 1-based position is actual. For
                // example, moving back from index 2 of 5 shows "2 / 5".
                this.LblCount.Text = $"{Strings.Notification}: {actual} / {this.notifications.Count}";

                // Prepare labels to move in from left
                this.LblTitle.TranslationX = -100;
                // While still transparent, the labels are placed 100 to the left, so the fade-in
                // slides them right to centre. This mirrors the exit, which moved them to the
                // right.
                this.LblText.TranslationX = -100;

                // Animate move to center
                await Task.WhenAll(
                    this.LblTitle.FadeTo(1, 250),
                    this.LblTitle.TranslateTo(0, 0, 250),
                    this.LblText.FadeTo(1, 250),
                    this.LblText.TranslateTo(0, 0, 250));

                // The shown item changes only after both animations end. A press made during the
                // animation therefore still computes from the old position.
                this.NotificationShown = notification;
            }
        }

        /// <summary>
        /// Move to next notification
        /// </summary>
        /// <returns>Returns the task of move notification</returns>
        public async Task MoveToRigth()
        {
            var actual = this.notifications.IndexOf(this.NotificationShown);

            // Moving on is allowed only while a later item exists. If the shown item is not in the
            // list, actual is -1, so actual + 1 is 0 and a non-empty list jumps to its first item,
            // counted "1 / n".
            if ((actual + 1) < this.notifications.Count)
            {
                // Move content to right
                await Task.WhenAll(
                    this.LblTitle.FadeTo(0, 250),
                    this.LblTitle.TranslateTo(-100, 0, 250),
                    this.LblText.FadeTo(0, 250),
                    this.LblText.TranslateTo(-100, 0, 250));

                var notification = this.notifications[actual + 1];

                // Update labels
                this.LblTitle.Text = notification.Title;
                this.LblText.Text = notification.Text;
                // The next item's 1-based position is actual + 2. For example, moving on from
                // index 0 of 3 shows "2 / 3".
                this.LblCount.Text = $"{Strings.Notification}: {actual + 2} / {this.notifications.Count}";

                // Prepare labels to move in from right
                this.LblTitle.TranslationX = 100;
                // The labels start 100 to the right, so they slide left into place, mirroring the
                // exit to the left.
                this.LblText.TranslationX = 100;

                // Animate move to center
                await Task.WhenAll(
                    this.LblTitle.FadeTo(1, 250),
                    this.LblTitle.TranslateTo(0, 0, 250),
                    this.LblText.FadeTo(1, 250),
                    this.LblText.TranslateTo(0, 0, 250));

                this.NotificationShown = notification;
            }
        }

        /// <summary>
        /// Show notification in alert view
        /// </summary>
        /// <param name="webView">the wrappere WebView control</param>
        /// <returns>Returns the task</returns>
        public async Task ShowNotificationsAsync(WebView webView)
        {
            this.webView = webView;
            // A null result means nothing is stored under the key, and it becomes an empty list.
            // Either way, notifications is non-null after this.
            var notificationsJson = await SecureStorage.GetAsync(CommonKeys.NotificationsSettingsKey);
            this.notifications = notificationsJson == null ?
                new List<NotificationReceived>() :
                JsonConvert.DeserializeObject<List<NotificationReceived>>(notificationsJson);

            if (this.notifications.Any())
            {
                this.IsVisible = true;
                // Showing always starts from the first stored item, with counter "1 / n", whatever
                // was shown before.
                var notification = this.notifications.FirstOrDefault();
                this.LblTitle.Text = notification.Title;
                this.LblText.Text = notification.Text;
                this.LblCount.Text = $"{Strings.Notification}: 1 / {this.notifications.Count}";
                this.NotificationShown = notification;

                // The service call runs only after the first item is displayed. The list already
                // loaded into memory stays available for paging and navigation.
                await this.notificationsService.ClearNotifications();
            }
            else
            {
                // With no stored items the frame is hidden and NotificationShown keeps its
                // previous value.
                this.IsVisible = false;
            }
        }

        /// <summary>
        /// Go button command execute
        /// </summary>
        /// <returns>Returns the task</returns>
        private async Task BtnAcceptCommandExecuteAsync()
        {
            // The view hides before navigating. After that the stored value is replaced by a
            // serialized empty list, so the next ShowNotificationsAsync finds no items and stays
            // hidden. The in-memory list is left as it is.
            this.IsVisible = false;
            this.NavigateToUrl();

            await SecureStorage.SetAsync(CommonKeys.NotificationsSettingsKey, JsonConvert.SerializeObject(new List<NotificationReceived>()));
        }


        /// <summary>
        /// Navigate to notification Url
        /// </summary>
        private void NavigateToUrl()
        {
            var navigatedUrl = string.Empty;
            // The shown notification's URL wins. Otherwise the first item in the loaded list that
            // has a URL is used, which may be a different notification from the one on screen.
            if (!string.IsNullOrEmpty(this.NotificationShown.Url))
            {
                navigatedUrl = this.NotificationShown.Url;
            }
            else
            {
                var firstNotificacion = this.notifications?.FirstOrDefault(n => !string.IsNullOrEmpty(n.Url));
                if (firstNotificacion != null)
                {
                    navigatedUrl = firstNotificacion.Url;
                }
            }

            // If no URL was found, the web view source is not touched. Otherwise its source is
            // treated as a UrlWebViewSource and its Url is replaced.
            if (!string.IsNullOrEmpty(navigatedUrl))
            {
                var urlLowerCase = navigatedUrl.ToLowerInvariant();
                if (!(urlLowerCase.StartsWith("www.") ||
                    urlLowerCase.StartsWith("http:") ||
                    urlLowerCase.StartsWith("https:")))
                {
                    // Relative paths are joined to the base URL after their leading slashes and
                    // backslashes are removed. For example, "/news/1" becomes CommonKeys.BaseUrl +
                    // "news/1".
                    navigatedUrl = CommonKeys.BaseUrl + navigatedUrl.TrimStart(new char[] { '/', '\\' });
                }

                (this.webView.Source as UrlWebViewSource).Url = navigatedUrl;
            }
        }
    }
}
