/*
 * Android keyboard tracker behind IKeyboardService. Once registered, it listens to the root
 * content view's global layout events and measures how much of the screen lies below the window's
 * visible frame. A large gap raises KeyboardWillShow with the gap's height in density-independent
 * units and as a share of the screen. The first small gap after that raises KeyboardWillHide.
 * HideKeyboard asks the input method manager to close the keyboard for the root view's window.
 */
using System;
using Android.Content;
using Android.Graphics;
using Android.Views.InputMethods;
using Calsafen.B2B.Droid.Services;
using Calsafen.B2B.Services.Keyboard;

[assembly: Xamarin.Forms.Dependency(typeof(KeyboardService))]

namespace Calsafen.B2B.Droid.Services
{
    /// <summary>
    /// Tells the keyboard apart from the window's layout changes: the part of the root view that
    /// the visible frame no longer covers is the keyboard.
    /// </summary>
    public class KeyboardService : IKeyboardService
    {
        private bool registered;
        private bool showing;

        public event EventHandler<KeyboardEventArgs> KeyboardWillShow;
        public event EventHandler<KeyboardEventArgs> KeyboardWillHide;

        public void RegisterForKeyboardNotifications()
        {
            // The flag keeps the handler attached at most once; attaching it twice would raise
            // every event twice.
            if (registered) return;
            registered = true;
            ActivityProvider.RootContentView.ViewTreeObserver.GlobalLayout += OnGlobalLayout;
        }

        public void UnRegisterForKeyboardNotifications()
        {
            if (!registered) return;
            registered = false;
            ActivityProvider.RootContentView.ViewTreeObserver.GlobalLayout -= OnGlobalLayout;
        }

        public bool IsShowingKeyboard() => showing;

        public void HideKeyboard()
        {
            var inputMethodManager = (InputMethodManager)ActivityProvider.CurrentActivity.GetSystemService(Context.InputMethodService);
            inputMethodManager.HideSoftInputFromWindow(ActivityProvider.RootContentView.WindowToken, HideSoftInputFlags.None);
        }

        private void OnGlobalLayout(object sender, EventArgs e)
        {
            var rootView = ActivityProvider.RootContentView;
            var visibleFrame = new Rect();
            rootView.GetWindowVisibleDisplayFrame(visibleFrame);

            var screenHeight = rootView.RootView.Height;
            // E.g. a 1200 px screen whose visible frame ends at 700 leaves 500 px, more than 180,
            // so the keyboard is shown: Height 500 / density 2 = 250, PercentHeight about 0.42.
            var keyboardHeight = screenHeight - visibleFrame.Bottom;

            // Less than 15% of the screen hidden is a system bar, not the keyboard.
            if (keyboardHeight > screenHeight * 0.15)
            {
                showing = true;
                // Raised on every layout pass while the keyboard stays up, not only when it
                // appears; hide fires once because showing is cleared.
                KeyboardWillShow?.Invoke(this, new KeyboardEventArgs
                {
                    Height = keyboardHeight / rootView.Context.Resources.DisplayMetrics.Density,
                    PercentHeight = (double)keyboardHeight / screenHeight
                });
            }
            else if (showing)
            {
                showing = false;
                KeyboardWillHide?.Invoke(this, new KeyboardEventArgs());
            }
        }
    }
}
