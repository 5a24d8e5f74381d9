/*
 * Lets the user edit app settings kept as one JSON document in secure storage. On appearing, the
 * view model builds the accept command and subscribes to the reader-mode toggles and both sound
 * choices. It then loads the stored settings, writing defaults first if there are none. Each
 * watched change saves the whole configuration under the same key. Toggle changes within 200 ms
 * collapse into one save, and a sound change also plays the chosen file unless it is the no-sound
 * option.
 */
using System;
using System.Reactive.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using Calsafen.B2B.Base;
using Calsafen.B2B.Model;
using Calsafen.B2B.Resources;
using Calsafen.B2B.Services.Dependency;
using Newtonsoft.Json;
using Plugin.SimpleAudioPlayer;
using ReactiveUI;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace Calsafen.B2B.Features.AppSettings
{
    public class AppSettingsViewModel : BaseViewModel
    {
        private readonly Action finish;

        private ISimpleAudioPlayer sound;

        private AppConfiguration appConfiguration;

        public AppSettingsViewModel(Action finish, IDependencyService dependencyService) : base(dependencyService)
        {
            // Starts with an empty configuration so the property paths watched in AppearingAsync
            // have an object to read before the stored settings load.
            appConfiguration = new AppConfiguration();

            this.finish = finish;
        }

        /// <summary>
        /// Проперти <see cref="AppConfiguration"/>
        /// </summary>
        public AppConfiguration AppConfiguration
        {
            get => appConfiguration;
            set => this.RaiseAndSetIfChanged(ref appConfiguration, value);
        }

        /// <summary>
        /// Проперти <see cref="BtnAcceptCommand"/>
        /// </summary>
        public ICommand BtnAcceptCommand { get; internal set; }

        /// <summary>
        /// Вызывается при отображении контента
        /// </summary>
        /// <returns></returns>
        public override async Task AppearingAsync()
        {
            await base.AppearingAsync();

            // The modal page is popped before finish runs, so the callback executes after
            // navigation back completes.
            BtnAcceptCommand = ReactiveCommand.CreateFromTask(async () =>
            {
                await Application.Current.MainPage.Navigation.PopModalAsync();
                finish.Invoke();
            });

            //Подписки на изменения
            Disposables.Add(this
                .WhenAnyValue(vm => vm.AppConfiguration.UseCameraAsReader, vm => vm.AppConfiguration.WithExternalReaderFastSaved)
                .Throttle(TimeSpan.FromMilliseconds(200))
                .Subscribe( async _ => await SaveConfiguration(),
                    LogService.LogError));


            // WhenAnyValue emits the current value on subscribing; Skip(2) drops that value and
            // the next one, which comes when loaded settings replace AppConfiguration, so opening
            // the page neither plays a sound nor saves.
            Disposables.Add(this.
                WhenAnyValue(vm => vm.AppConfiguration.ReaderOkSound)
                .Skip(2)
                .Subscribe(async _ => await ReaderOkSoundSubscription(),
                    LogService.LogError));

            Disposables.Add(this.
                WhenAnyValue(vm => vm.AppConfiguration.ReaderNotOkSound)
                .Skip(2)
                .Subscribe(async _ => await ReaderNotOkSoundSubscription(),
                    LogService.LogError));


            // IsLoading is reset in finally even when reading or deserializing fails; on failure
            // the empty configuration from the constructor stays in place.
            IsLoading = true;

            try
            {
                var json = await SecureStorage.GetAsync(CommonKeys.AppSettingsKey);

                // A missing or blank entry means nothing was saved yet, so defaults are stored
                // first and their JSON goes through the same deserialization below.
                if (string.IsNullOrWhiteSpace(json))
                {
                    json = await SetDefaultConfigurationAsync();
                }

                // Replacing the whole object raises a change that the subscriptions above observe
                // through their property paths.
                AppConfiguration = JsonConvert.DeserializeObject<AppConfiguration>(json);
            }
            catch (Exception e)
            {
                LogService.LogError(e);
            }
            finally
            {
                IsLoading = false;
            }
        }

        /// <summary>
        /// Вызывается при отключении контента
        /// </summary>
        /// <returns></returns>
        public override async Task DisappearingAsync()
        {
            await base.DisappearingAsync();

            sound?.Dispose();
        }

        private async Task ReaderOkSoundSubscription()
        {
            // Choosing the no-sound option skips the preview, but the choice is still saved.
            if (AppConfiguration.ReaderOkSound != Strings.SettingsNotSound)
            {
                // A new player is created for each preview; the previous one is released, and the
                // last one is disposed when the page disappears.
                sound?.Dispose();
                sound = CrossSimpleAudioPlayer.CreateSimpleAudioPlayer();
                sound.Load(AppConfiguration.ReaderOkSound);
                sound.Play();
            }
            await SaveConfiguration();
        }

        private async Task ReaderNotOkSoundSubscription()
        {
            if (AppConfiguration.ReaderNotOkSound != Strings.SettingsNotSound)
            {
                sound?.Dispose();
                sound = CrossSimpleAudioPlayer.CreateSimpleAudioPlayer();
                sound.Load(AppConfiguration.ReaderNotOkSound);
                sound.Play();
            }
            await SaveConfiguration();
        }

        private async Task SaveConfiguration()
        {
            var json = JsonConvert.SerializeObject(AppConfiguration);
            await SecureStorage.SetAsync(CommonKeys.AppSettingsKey, json);
        }

        private async Task<string> SetDefaultConfigurationAsync()
        {
            // This local shadows the field, which stays unchanged here; the caller assigns the
            // property from the returned JSON.
            var appConfiguration = new AppConfiguration
            {
                ReaderNotOkSound = "inaCatalogNOOK_1.wav",
                ReaderOkSound = "inaCatalogOK_1.wav",
                UseCameraAsReader = true,
                WithExternalReaderFastSaved = false,
            };

            var json = JsonConvert.SerializeObject(appConfiguration);

            await SecureStorage.SetAsync(CommonKeys.AppSettingsKey, json);

            return json;
        }
    }
}
