/*
 * Collects barcode codes, typed or sent by an external reader into TxtCode or read by a camera
 * scanner page, and passes each one to the web view's JavaScript function cdbScanner, then plays a
 * success or failure sound. Show loads the settings JSON from SecureStorage, writing defaults when
 * none is stored, then wires the commands and raises ShowHideEvent with true; Hide clears the
 * field and raises it with false. Keyboard and camera input both go through ProccessCodeAsync,
 * which reads appConfiguration and webView as set by Show. PlaySound and FinalizePlaySound share
 * the sound, soundTask and cancellationTokenSource fields.
 */
using System;
using System.Linq;
using System.Reactive;
using System.Threading;
using System.Threading.Tasks;
using Calsafen.B2B.Base;
using Calsafen.B2B.Features.AppSettings;
using Calsafen.B2B.Model;
using Calsafen.B2B.Resources;
using Calsafen.B2B.Services.CustomLog;
using Calsafen.B2B.Services.Dependency;
using Newtonsoft.Json;
using Plugin.SimpleAudioPlayer;
using ReactiveUI;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using ZXing.Mobile;
using ZXing.Net.Mobile.Forms;

namespace Calsafen.B2B.Controls
{
    public partial class BarcodeScannerAlertView : Frame
    {
        private readonly ILogService logService;

        /// <summary>
        /// Deserialized in Show and read by code processing, sound selection and the camera result
        /// handler.
        /// </summary>
        private AppConfiguration appConfiguration;

        private ZXingScannerPage scannerPage;

        private WebViewBase webView;

        private Task soundTask;
        /// <summary>
        /// Per-code playback state: PlaySound creates it and FinalizePlaySound releases it after
        /// every processed code.
        /// </summary>
        private ISimpleAudioPlayer sound;
        private CancellationTokenSource cancellationTokenSource;
        /// <summary>
        /// Raises property change so bindings can react. Only ScannerPage_Disappearing sets it, and
        /// only to true.
        /// </summary>
        private bool isClosingCamera = false;
        /// <summary>
        /// isScanning drops camera results while one is being handed to TxtCode. isProcessingCode
        /// stops ProccessCodeAsync from running twice at once.
        /// </summary>
        private bool isScanning =  false;
        private bool isProcessingCode =  false;

        public event EventHandler<ShowHideEventArgs> ShowHideEvent;
        public ReactiveCommand<Unit, Unit> BtnCommand { get; set; }

        public bool IsClosingCamera
        {
            get { return isClosingCamera; }
            set 
            { 
                isClosingCamera = value;
                OnPropertyChanged();
            }
        }

        public BarcodeScannerAlertView()
        {
            logService = CustomDependencyService.Instance.Get<ILogService>();

            InitializeComponent();

            if (Device.Idiom != TargetIdiom.Phone)
                Margin = 0;
        }        

        /// <summary>
        /// May run again from the settings page's callback, which rereads the stored settings and
        /// replaces every command wired here.
        /// </summary>
        public async Task Show(WebViewBase webView)
        {
            this.webView = webView;

            var configuration = await SecureStorage.GetAsync(CommonKeys.AppSettingsKey);

            // The defaults are saved to SecureStorage first, so later calls find them stored.
            if (string.IsNullOrWhiteSpace(configuration))
                configuration = await SetDefaultConfigurationAsync();

            appConfiguration = JsonConvert.DeserializeObject<AppConfiguration>(configuration);

            if (appConfiguration.UseCameraAsReader)
            {                
                Btn.IsVisible = true;
                BtnCommand = ReactiveCommand.CreateFromTask(BtnScannCommandExecuteAsync);
            }
            else
            {                
                Btn.IsVisible = false;
            }

            IsVisible = true;
            Btn.Command = BtnCommand;

            // Opens the settings page modally. Its view model calls Show again with the same web
            // view, so setting changes take effect.
            TapSettings.Command = ReactiveCommand.CreateFromTask(() =>
            {
                var config = new AppSettingsView 
                {
                    ViewModel = new AppSettingsViewModel(async () => 
                        await Show(webView), CustomDependencyService.Instance) 
                };

                return Application.Current.MainPage.Navigation.PushModalAsync(config);
            });

            TapClose.Command = ReactiveCommand.Create(() =>
            {
                // Passes null arguments and does not hide the view itself, so subscribers decide
                // what closing means.
                ShowHideEvent?.Invoke(this, null);
            });

            // Pressing return in TxtCode runs this with false. Camera results run the same command
            // with true.
            TxtCode.ReturnCommand = ReactiveCommand.CreateFromTask<bool>(ProccessCodeAsync);

            TxtCode.Focus();

            ShowHideEvent?.Invoke(this, new ShowHideEventArgs(true));
        }

        public Task Hide()
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                this.IsVisible = false;
                TxtCode.Text = string.Empty;

                ShowHideEvent?.Invoke(this, new ShowHideEventArgs(false));
            });

            return Task.CompletedTask;
        }

        /// <summary>
        /// fromCamera only changes whether the field is refocused on Android.
        /// </summary>
        private async Task ProccessCodeAsync(bool fromCamera = false)
        {            
            if (isProcessingCode)
                return;

            isProcessingCode = true;

            try
            {
                string resultJavaScript;

                try
                {
                    // A bool's ToString gives "True" or "False", so lowering it yields a
                    // JavaScript literal.
                    var fast = appConfiguration.WithExternalReaderFastSaved.ToString().ToLower();

                    resultJavaScript = await Device.InvokeOnMainThreadAsync(() =>
                    {
                        // Serializing the string yields a quoted, escaped JavaScript literal. For
                        // example, ab"1 becomes "ab\"1", so the call is cdbScanner("ab\"1",
                        // false).
                        var code = JsonConvert.SerializeObject(TxtCode.Text ?? string.Empty);
                        return webView.EvaluateJavaScriptAsync($"cdbScanner({code}, {fast});");
                    });
                }
                catch (Exception e)
                {
                    logService.LogError(e);
                    // A failed call counts as a rejected code. The failure sound still plays.
                    resultJavaScript = false.ToString();
                }                
                
                // Convert.ToBoolean ignores case for "true" and "false" and gives false for a null
                // string. Any other text throws, which the outer catch logs, and then no sound
                // plays.
                var result = Convert.ToBoolean(resultJavaScript);

                // Awaiting playback keeps isProcessingCode set, so codes arriving during the sound
                // are dropped.
                await PlaySound(result);

                Device.BeginInvokeOnMainThread(() =>
                {
                    TxtCode.Text = string.Empty;

                    if (Device.RuntimePlatform == Device.Android && fromCamera)
                        return;

                    TxtCode.Focus();
                });

                // After an accepted code, and only outside fast mode, the topmost modal page on
                // this view's navigation is closed.
                if (result && (!appConfiguration.WithExternalReaderFastSaved
                    && Navigation.ModalStack.Any()))
                {
                    await Navigation.PopModalAsync();
                };
            }
            catch (Exception e)
            {
                logService.LogError(e);
            }
            finally
            {
                // Runs on every path, so the sound resources are released and the guard is cleared
                // even after errors.
                FinalizePlaySound();
                isProcessingCode = false;
            }
        }

        private async Task PlaySound(bool result)
        {
            try
            {
                string audio = result ? appConfiguration.ReaderOkSound : appConfiguration.ReaderNotOkSound;

                // A sound setting equal to Strings.SettingsNotSound means silence: no player is
                // created and nothing needs disposing.
                if (audio != Strings.SettingsNotSound)
                {
                    sound = CrossSimpleAudioPlayer.CreateSimpleAudioPlayer();

                    sound.PlaybackEnded += Sound_PlaybackEnded;

                    sound.Load(audio);

                    sound.Play();

                    cancellationTokenSource = new CancellationTokenSource();

                    CancellationToken ct = cancellationTokenSource.Token;

                    // 3000 ms is the upper bound on the wait. Sound_PlaybackEnded cancels it
                    // early, so the wait lasts the shorter of the clip length and three seconds.
                    soundTask = Task.Delay(millisecondsDelay: 3000, cancellationToken: ct);

                    await soundTask;
                }
            }
            catch (TaskCanceledException)
            {
                // Cancellation is the normal end when the clip finishes within three seconds.
                logService.Log("Sound finished.", nameof(PlaySound));
            }
        }

        private void FinalizePlaySound()
        {
            // Clears and releases the per-code sound state set up in PlaySound.
            soundTask = null;
            if (sound != null)
            {
                // The handler is removed before disposal, so a later PlaybackEnded from this
                // player no longer reaches Sound_PlaybackEnded.
                sound.PlaybackEnded -= Sound_PlaybackEnded;
                sound.Dispose();
                sound = null;
            }
            cancellationTokenSource?.Dispose();
            cancellationTokenSource = null;
        }

        private void Sound_PlaybackEnded(object sender, EventArgs e)
        {
            cancellationTokenSource?.Cancel();
        }

        private async Task BtnScannCommandExecuteAsync()
        {
            // If camera permission is refused, the method returns without opening a scanner.
            var status = await Permissions.RequestAsync<Permissions.Camera>();

            if (status != PermissionStatus.Granted)
                return;

           
            var options = MobileBarcodeScanningOptions.Default;

            options.UseNativeScanning = true;

            if (Device.RuntimePlatform == Device.iOS)
            {
                // iOS gets short waits of 5 ms between analyzed frames and between continuous
                // scans.
                options.DelayBetweenAnalyzingFrames = 5;
                options.DelayBetweenContinuousScans = 5;
            }

            scannerPage = new ZXingScannerPage(options)
            {
                Title = Strings.AlertScann,
            };

            scannerPage.OnScanResult += ScannerPage_OnScanResult;
            scannerPage.Disappearing += ScannerPage_Disappearing;

            var cancel = new ToolbarItem
            {
                IconImageSource = CiClose.Source,
                Text = Strings.AlertCancel,
                Command = new Command(() =>
                {
                    // Stops analysis before the page is popped. The page's Disappearing event then
                    // detaches the handlers.
                    isScanning = false;
                    scannerPage.IsAnalyzing = false;
                    scannerPage.IsScanning = false;

                    Device.BeginInvokeOnMainThread(async () =>
                    {
                        await Navigation.PopModalAsync();
                    });
                }),
            };

            var pageNavitagion = new NavigationPage(scannerPage)
            {

                BarBackgroundColor = (Color)Application.Current.Resources["GrayColor"],
                BarTextColor = Color.White
            };

            // The cancel item sits on the navigation wrapper that is pushed as the modal page.
            pageNavitagion.ToolbarItems.Add(cancel);

            logService.Log("Openning Scanner.", nameof(BtnScannCommandExecuteAsync));

            await Application.Current.MainPage.Navigation.PushModalAsync(pageNavitagion);
        }

        /// <summary>
        /// Detaching both handlers means a closed page delivers no more results. Each button press
        /// builds a new page.
        /// </summary>
        private void ScannerPage_Disappearing(object sender, EventArgs e)
        {
            IsClosingCamera = true;

            scannerPage.OnScanResult -= ScannerPage_OnScanResult;
            scannerPage.Disappearing -= ScannerPage_Disappearing;
        }

        private void ScannerPage_OnScanResult(ZXing.Result result)
        {
            logService.Log("Scan Result.", nameof(ScannerPage_OnScanResult));

            // Results that arrive while one is being applied or processed are ignored.
            if (isScanning || isProcessingCode)
                return;

            isScanning = true;

            Device.BeginInvokeOnMainThread(async () =>
            {
                TxtCode.Text = result.Text;

                // Both branches run the same command with true. Outside fast mode a log entry is
                // written. In fast mode, iOS refocuses the field, because fast mode keeps the
                // scanner open.
                if (!appConfiguration.WithExternalReaderFastSaved)
                {
                    logService.Log("Scan finished.", nameof(ScannerPage_OnScanResult));
                    TxtCode.ReturnCommand.Execute(true);
                }
                else
                {
                    TxtCode.ReturnCommand.Execute(true);

                    if (Device.RuntimePlatform == Device.iOS)
                        TxtCode.Focus();
                }

                // ICommand.Execute does not wait for the async processing, so this resets at once
                // and isProcessingCode keeps guarding.
                isScanning = false;
            });
        }

        private async Task<string> SetDefaultConfigurationAsync()
        {
            // Defaults: the camera reader is on, fast saving is off, and named OK and not-OK sound
            // files are used. They are saved so later Show calls read them.
            var config = new AppConfiguration
            {
                ReaderNotOkSound = "inaCatalogNOOK_1.wav",
                ReaderOkSound = "inaCatalogOK_1.wav",
                UseCameraAsReader = true,
                WithExternalReaderFastSaved = false
            };

            var jsonFile = JsonConvert.SerializeObject(config);

            await SecureStorage.SetAsync(CommonKeys.AppSettingsKey, jsonFile);

            return jsonFile;
        }
    }
}
