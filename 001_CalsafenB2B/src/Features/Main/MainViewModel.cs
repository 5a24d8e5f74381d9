/*
 * Holds the login state for the main page: user name, password, login mode and whether to remember
 * them. When the page appears, it sends errors from its two commands to the log and then restores
 * any saved user, which also turns remembering on. Saving writes the credentials back only while
 * remembering is on, and the auto-login check can answer true at most once per instance. Push
 * registration stores the user id in preferences, unregistering first when the id changes, and
 * registers a tag pair of id and role.
 */
using System;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading.Tasks;
using Calsafen.B2B.Base;
using Calsafen.B2B.Model;
using Calsafen.B2B.Services;
using Calsafen.B2B.Services.Dependency;
using Calsafen.B2B.Services.Notifications;
using ReactiveUI;
using Xamarin.Essentials;

namespace Calsafen.B2B.Features.Main
{
    public class MainViewModel : BaseViewModel
    {
        #region Fields

        private readonly INotificationsService notificationsService;
        private readonly IUserService userService;
        private string user;
        private string password;
        private bool rememberCredentials;
        /// <summary>
        /// Set by the first CanAutoLogin call so that every later call returns false.
        /// </summary>
        private bool autologinChecked;
        private LoginMode loginMode;

        #endregion

        #region Constructors

        /// <summary>
        /// Uses the shared dependency service instance; the other constructor accepts a different
        /// one.
        /// </summary>
        public MainViewModel() : this(CustomDependencyService.Instance) { }

        public MainViewModel(IDependencyService dependencyService) : base(dependencyService)
        {
            this.notificationsService = dependencyService.Get<INotificationsService>();
            this.userService = dependencyService.Get<IUserService>();

            this.user = string.Empty;
            this.password = string.Empty;
            // The commands are built here so they exist before AppearingAsync subscribes to their
            // ThrownExceptions.
            this.CreateCommands();
        }

        #endregion

        #region Properties

        public string User
        {
            get => user;
            set => this.RaiseAndSetIfChanged(ref user, value);
        }

        public string Password
        {
            get => password;
            set => this.RaiseAndSetIfChanged(ref password, value);
        }

        public bool RememberCredentials
        {
            get => rememberCredentials;
            set => this.RaiseAndSetIfChanged(ref rememberCredentials, value);
        }

        public LoginMode LoginMode
        {
            get => loginMode;
            set => this.RaiseAndSetIfChanged(ref loginMode, value);
        }

        public ReactiveCommand<Unit, Unit> NavigateToNoConnectivityViewCommand { get; private set; }

        public ReactiveCommand<string, Unit> RegisterPushNotificationsCommand { get; private set; }

        #endregion

        #region Lifecycle

        public override async Task AppearingAsync()
        {
            await base.AppearingAsync();

            // Errors thrown inside the command's task arrive on ThrownExceptions; logging them
            // keeps them from reaching ReactiveUI's default handler, and the subscription is held
            // in Disposables.
            Disposables.Add(
                NavigateToNoConnectivityViewCommand
                    .ThrownExceptions
                    .Subscribe(LogService.LogError)
            );

            Disposables.Add(
                RegisterPushNotificationsCommand
                    .ThrownExceptions
                    .Subscribe(LogService.LogError)
            );

            // Restores the saved user only after both error subscriptions are in place.
            await LoadUserDataAsync();
        }

        #endregion
        #region Methods


        public async Task SaveUserAsync()
        {
            // With remembering off, nothing is written and any previously saved user is left as it
            // is.
            if (RememberCredentials)
            {
                await this.userService.SaveUserAsync(new User(User, Password, this.LoginMode));
            }
        }

        public void RemoveUser()
        {
            this.userService.RemoveUser();
        }

        public bool CanAutoLogin()
        {
            // The check runs only once: the first call marks it done and returns true only when
            // remembering is on and both fields are non-blank, so a restored user and password
            // give true, and every later call gives false.
            if (autologinChecked) return false;
            autologinChecked = true;
            return RememberCredentials && !string.IsNullOrWhiteSpace(User) && !string.IsNullOrWhiteSpace(Password);
        }

        #endregion

        #region Commands Logic

        void CreateCommands()
        {
            LogService.Log("Creating commands", nameof(CreateCommands));

            NavigateToNoConnectivityViewCommand =
                ReactiveCommand.CreateFromTask(NavigationService.NavigateToNoConnectivityView);

            RegisterPushNotificationsCommand =
                ReactiveCommand.CreateFromTask<string>(this.RegisterPushNotifications);

            // Each of these four commands can run only while IsLoading is false.
            this.GoToGeneratePasswordCommand = ReactiveCommand.CreateFromTask(this.GoToGeneratePasswordCommandExecute, this.WhenAnyValue(vm => vm.IsLoading).Select(x => !x));
            this.GoToAdminCommand = ReactiveCommand.Create(GoToAdminCommandExecute, this.WhenAnyValue(vm => vm.IsLoading).Select(x => !x));
            this.GoToAgentCommand = ReactiveCommand.Create(GoToAgentCommandExecute, this.WhenAnyValue(vm => vm.IsLoading).Select(x => !x));
            this.GoToUserCommand = ReactiveCommand.Create(GoToUserCommandExecute, this.WhenAnyValue(vm => vm.IsLoading).Select(x => !x));

        }


        async Task RegisterPushNotifications(string userId)
        {

            // For Admin and Agent logins, an id that does not start with lowercase "a" is ignored:
            // "a42" continues, while "42" returns without any registration.
            if (loginMode == LoginMode.Admin || this.LoginMode == LoginMode.Agent)
            {
                if (!userId.StartsWith("a")) return;
            }
            // A missing stored id reads as empty and so counts as a change; the old registration
            // is dropped before the new id is saved.
            if (Preferences.Get(CommonKeys.USER_ID_KEY, string.Empty) != userId)
            {
                await this.notificationsService.UnregisterForPushNotifications();
                Preferences.Set(CommonKeys.USER_ID_KEY, userId);
            }

            // Registers the user id together with a role tag; LoginMode.User and any other value
            // use "USER".
            switch (this.LoginMode)
            {
                case LoginMode.Admin:
                    await this.notificationsService.RegisterForPushNotifications(new[] { userId, "ADMIN" });
                    break;
                case LoginMode.Agent:
                    await this.notificationsService.RegisterForPushNotifications(new[] { userId, "AGENT" });
                    break;
                case LoginMode.User:
                default:
                    await this.notificationsService.RegisterForPushNotifications(new[] { userId, "USER" });
                    break;
            }


        }


        #region Methods

        private async Task LoadUserDataAsync()
        {
            var user = await this.userService.GetUserAsync();
            // Without a saved user, all fields keep their current values.
            if (user == null)
                return;

            this.LoginMode = user.Mode;
            this.User = user.Username;
            this.Password = user.Password;
            // A stored user means it was remembered, so the flag is switched on and later saves
            // keep writing it.
            this.RememberCredentials = true;
        }

        #endregion

        #region Command Methods

        Task GoToGeneratePasswordCommandExecute()
        {
            return Task.CompletedTask;
        }
        void GoToAdminCommandExecute()
        {
            // Setting LoginMode raises a property change, so bound views update to the chosen
            // mode.
            this.LoginMode = LoginMode.Admin;
        }
        void GoToAgentCommandExecute()
        {
            this.LoginMode = LoginMode.Agent;
        }
        void GoToUserCommandExecute()
        {
            this.LoginMode = LoginMode.User;
        }
        public ReactiveCommand<Unit, Unit> GoToGeneratePasswordCommand { get; private set; }

        public ReactiveCommand<Unit, Unit> GoToAdminCommand { get; private set; }

        public ReactiveCommand<Unit, Unit> GoToAgentCommand { get; internal set; }

        public ReactiveCommand<Unit, Unit> GoToUserCommand { get; internal set; }

        #endregion
    }


    #endregion
}
