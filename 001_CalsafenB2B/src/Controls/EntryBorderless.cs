using System;
using Xamarin.Forms;

namespace Calsafen.B2B.Controls
{
    /// <summary>
    /// Entry drawn without the platform border; the Android renderer raises ReturnEvent on the
    /// keyboard's return key.
    /// </summary>
    public class EntryBorderless : Entry
    {
        public static readonly BindableProperty BorderColorProperty =
            BindableProperty.Create(nameof(BorderColor), typeof(Color), typeof(EntryBorderless), Color.Default);

        public EventHandler ReturnEvent;

        public Color BorderColor
        {
            get => (Color)GetValue(BorderColorProperty);
            set => SetValue(BorderColorProperty, value);
        }
    }
}
