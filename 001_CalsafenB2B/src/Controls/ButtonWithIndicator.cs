/*
 * Wraps a transparent Button and an ActivityIndicator stacked in one Grid cell. Update rebuilds
 * the button's text, enabled state and text color whenever Text, TextColor, DisabledTextColor,
 * IsLoading or the control's own IsEnabled changes. IndicatorColor, CornerRadius, FontSize and
 * Command are instead copied straight onto the inner view as they change. The inner button's
 * Clicked is raised again from the control itself.
 */
using System;
using System.Windows.Input;
using Xamarin.Forms;

namespace Calsafen.B2B.Controls
{
    /// <summary>
    /// Button that shows an activity indicator instead of its text while IsLoading is set.
    /// </summary>
    public class ButtonWithIndicator : ContentView
    {
        /// <summary>
        /// Update reads Text, IsLoading, IsEnabled and both colors together, so any one changing
        /// redoes the whole state; e.g. setting Text while IsLoading is true leaves the button
        /// blank until loading ends.
        /// </summary>
        public static readonly BindableProperty TextProperty = BindableProperty.Create(nameof(Text), typeof(string), typeof(ButtonWithIndicator), null, propertyChanged: (b, o, n) => ((ButtonWithIndicator)b).Update());
        public static readonly BindableProperty TextColorProperty = BindableProperty.Create(nameof(TextColor), typeof(Color), typeof(ButtonWithIndicator), Color.Default, propertyChanged: (b, o, n) => ((ButtonWithIndicator)b).Update());
        public static readonly BindableProperty DisabledTextColorProperty = BindableProperty.Create(nameof(DisabledTextColor), typeof(Color), typeof(ButtonWithIndicator), Color.Default, propertyChanged: (b, o, n) => ((ButtonWithIndicator)b).Update());
        public static readonly BindableProperty IndicatorColorProperty = BindableProperty.Create(nameof(IndicatorColor), typeof(Color), typeof(ButtonWithIndicator), Color.Default, propertyChanged: (b, o, n) => ((ButtonWithIndicator)b).indicator.Color = (Color)n);
        /// <summary>
        /// Like the lines around it, this handler runs only when the value differs from the old
        /// one, so a control left at 0 never overrides the inner button's own corner radius.
        /// </summary>
        public static readonly BindableProperty CornerRadiusProperty = BindableProperty.Create(nameof(CornerRadius), typeof(int), typeof(ButtonWithIndicator), 0, propertyChanged: (b, o, n) => ((ButtonWithIndicator)b).button.CornerRadius = (int)n);
        public static readonly BindableProperty FontSizeProperty = BindableProperty.Create(nameof(FontSize), typeof(double), typeof(ButtonWithIndicator), 14d, propertyChanged: (b, o, n) => ((ButtonWithIndicator)b).button.FontSize = (double)n);
        public static readonly BindableProperty IsLoadingProperty = BindableProperty.Create(nameof(IsLoading), typeof(bool), typeof(ButtonWithIndicator), false, propertyChanged: (b, o, n) => ((ButtonWithIndicator)b).Update());
        public static readonly BindableProperty CommandProperty = BindableProperty.Create(nameof(Command), typeof(ICommand), typeof(ButtonWithIndicator), null, propertyChanged: (b, o, n) => ((ButtonWithIndicator)b).button.Command = (ICommand)n);

        private readonly Button button;
        private readonly ActivityIndicator indicator;

        public ButtonWithIndicator()
        {
            button = new Button { BackgroundColor = Color.Transparent };
            indicator = new ActivityIndicator { IsVisible = false, HorizontalOptions = LayoutOptions.Center, VerticalOptions = LayoutOptions.Center };
            // Raised with this as sender, so handlers see the wrapper, not the inner button.
            button.Clicked += (s, e) => Clicked?.Invoke(this, e);
            // Both children share the single cell, so the indicator sits centred over the button,
            // which keeps its size while its text is cleared.
            Content = new Grid { Children = { button, indicator } };
            // IsEnabled is inherited and has no handler of its own here, so its changes are caught
            // through PropertyChanged to keep the inner button in step.
            PropertyChanged += (s, e) =>
            {
                if (e.PropertyName == IsEnabledProperty.PropertyName) Update();
            };
        }

        public event EventHandler Clicked;

        public string Text { get => (string)GetValue(TextProperty); set => SetValue(TextProperty, value); }
        public Color TextColor { get => (Color)GetValue(TextColorProperty); set => SetValue(TextColorProperty, value); }
        public Color DisabledTextColor { get => (Color)GetValue(DisabledTextColorProperty); set => SetValue(DisabledTextColorProperty, value); }
        public Color IndicatorColor { get => (Color)GetValue(IndicatorColorProperty); set => SetValue(IndicatorColorProperty, value); }
        public int CornerRadius { get => (int)GetValue(CornerRadiusProperty); set => SetValue(CornerRadiusProperty, value); }
        public double FontSize { get => (double)GetValue(FontSizeProperty); set => SetValue(FontSizeProperty, value); }
        public bool IsLoading { get => (bool)GetValue(IsLoadingProperty); set => SetValue(IsLoadingProperty, value); }
        public ICommand Command { get => (ICommand)GetValue(CommandProperty); set => SetValue(CommandProperty, value); }

        private void Update()
        {
            // While loading the button keeps its place but shows the indicator instead of its text.
            button.Text = IsLoading ? string.Empty : Text;
            // While loading, the inner button is disabled so no tap reaches Clicked or Command;
            // e.g. IsEnabled true and IsLoading true give false.
            button.IsEnabled = IsEnabled && !IsLoading;
            // The color follows only IsEnabled, not IsLoading, so a loading button keeps TextColor
            // even though its text is empty.
            button.TextColor = IsEnabled ? TextColor : DisabledTextColor;
            indicator.IsVisible = indicator.IsRunning = IsLoading;
        }
    }
}
