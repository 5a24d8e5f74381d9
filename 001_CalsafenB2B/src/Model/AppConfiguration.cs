using Newtonsoft.Json;
using ReactiveUI;

namespace Calsafen.B2B.Model
{
	/// <summary>
	/// Reader settings serialised with Newtonsoft.Json; each setter raises ReactiveUI change
	/// notifications only when the value actually changes.
	/// </summary>
	public class AppConfiguration : ReactiveObject
	{
        /// <summary>
        /// App settings
        /// </summary>
		public AppConfiguration()
		{
		}

        #region Members

        private bool useCameraAsReader;
        private bool withExternalReaderFastSaved;
        private string readerNotOkSound;
        private string readerOkSound;

        #endregion

        #region Properties

        /// <summary>
        /// Gets or sets if we want to use camera as a reader or not.
        /// </summary>
        [JsonProperty]
        public bool UseCameraAsReader
        {
            get => this.useCameraAsReader;
            // RaiseAndSetIfChanged leaves the field and notifications untouched when the same
            // value is assigned again.
            set => this.RaiseAndSetIfChanged(ref this.useCameraAsReader, value);
        }

        /// <summary>
        /// Gets or sets if we want the fast save in the price gun.
        /// </summary>
        [JsonProperty]
        public bool WithExternalReaderFastSaved
        {
            get => this.withExternalReaderFastSaved;
            set => this.RaiseAndSetIfChanged(ref this.withExternalReaderFastSaved, value);
        }

        /// <summary>
        /// Gets or sets if we want an Ok sound when we read an ean.
        /// </summary>
        [JsonProperty]
        public string ReaderOkSound
        {
            // Holds a sound name or path as text, not an on/off flag; null means nothing is
            // configured.
            get => this.readerOkSound;
            set => this.RaiseAndSetIfChanged(ref this.readerOkSound, value);
        }

        /// <summary>
        /// Gets or sets if we want an Not Ok sound when we read an ean.
        /// </summary>
        [JsonProperty]
        public string ReaderNotOkSound
        {
            get => this.readerNotOkSound;
            set => this.RaiseAndSetIfChanged(ref this.readerNotOkSound, value);
        }
        #endregion
    }
}
