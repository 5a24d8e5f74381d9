/*
 * Closes a modal page once the device reports internet access, by polling Xamarin.Essentials
 * connectivity from a ReactiveUI command. The constructor builds the command, and AppearingAsync
 * then subscribes to the command's error stream. While a check runs, CheckingConnectivity is set
 * and raised through RaiseAndSetIfChanged so bound views can show progress.
 */
namespace Calsafen.B2B.Features.NoConnectivity
{
    using System;
    using System.Reactive;
    using System.Threading.Tasks;
    using Calsafen.B2B.Base;
    using Calsafen.B2B.Services.Dependency;
    using ReactiveUI;
    using Xamarin.Essentials;
    using Xamarin.Forms;

    public class NoConnectivityViewModel : BaseViewModel
    {
        #region ReactiveField

        bool checkingConnectivity;

        #endregion

        public NoConnectivityViewModel()
            : this(CustomDependencyService.Instance)
        {
        }

        public NoConnectivityViewModel(IDependencyService dependencyService)
         : base(dependencyService)
        {
            CheckingConnectivity = false;

            // This has to run in the constructor because AppearingAsync reads
            // CheckConnectivityCommand and would fail on null without it.
            CreateCommands();
        }

        public bool CheckingConnectivity
        {
            get => checkingConnectivity;
            set => this.RaiseAndSetIfChanged(ref checkingConnectivity, value);
        }

        /// <summary>
        /// Gets the check connectivity command.
        /// </summary>        
        public ReactiveCommand<Unit, Unit> CheckConnectivityCommand { get; private set; }

        #region Overrides

        public override async Task AppearingAsync()
        {
            await base.AppearingAsync();

            // Errors thrown by the command are sent to the log, and the subscription is kept in
            // Disposables.
            Disposables.Add(CheckConnectivityCommand.ThrownExceptions.Subscribe(LogService.LogError));
        }

        #endregion

        #region Helpers

        void CreateCommands()
        {
            LogService.Log("Creating commands");

            CheckConnectivityCommand = ReactiveCommand.CreateFromTask(CheckConnectivity);
        }

        /// <summary>
        /// Checks the connectivity.
        /// </summary>
        async Task CheckConnectivity()
        {
            LogService.Log("Checking connectivity");

            try
            {
                CheckingConnectivity = true;

                // Polling starts at attempt 1. The pop is queued onto the main thread and is not
                // awaited.
                if (await CheckConnectivity(1)) Device.BeginInvokeOnMainThread(() => NavigationService.PopModalAsync());
            }
            catch (Exception e)
            {
                LogService.LogError(e);
            }
            finally
            {
                // The flag is reset whether polling succeeded, ran out of attempts or threw.
                CheckingConnectivity = false;   
            }
        }


        /// <summary>
        /// Tries to check connectivity up to 10 consecutive attempts (1 second interval)
        /// </summary>
        /// <returns>The connectivity.</returns>
        /// <param name="attempt">Attempt.</param>
        async Task<bool> CheckConnectivity(int attempt)
        {
            // Attempts 1 through 10 each check once and wait one second after a failure, so a run
            // ends after about ten seconds when attempt 11 returns false without checking.
            if (attempt > 10) return false;

            if (Connectivity.NetworkAccess == NetworkAccess.Internet) return true;

            await Task.Delay(1000);

            return await CheckConnectivity(attempt + 1);
        }

        #endregion
    }
}
