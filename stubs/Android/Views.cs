// Stand-in for Android.Views, Android.Views.InputMethods, Android.Widget and Android.Graphics:
// views with a size and a layout observer, the soft keyboard, and the EditText behind entries.
using System;
using System.Collections.Generic;
using Android.Content;

namespace Android.Graphics
{
    public class Rect
    {
        public int Left, Top, Right, Bottom;
    }

    public class Bitmap : Java.Lang.Object
    {
    }
}

namespace Android.Views
{
    public enum LayerType { None, Software, Hardware }

    public enum Keycode { Enter = 66, Back = 4 }

    public enum KeyEventActions { Down = 0, Up = 1 }

    public class KeyEvent : Java.Lang.Object
    {
        public KeyEvent(KeyEventActions action, Keycode code)
        {
            Action = action;
            KeyCode = code;
        }

        public KeyEventActions Action { get; }
        public Keycode KeyCode { get; }
    }

    public class ViewTreeObserver : Java.Lang.Object
    {
        public event EventHandler GlobalLayout;
        internal void DispatchGlobalLayout() => GlobalLayout?.Invoke(this, EventArgs.Empty);
    }

    public class View : Java.Lang.Object
    {
        static readonly List<WeakReference<View>> roots = new List<WeakReference<View>>();

        public View(Context context)
        {
            Context = context;
            lock (roots) roots.Add(new WeakReference<View>(this));
        }

        public Context Context { get; }
        public ViewTreeObserver ViewTreeObserver { get; } = new ViewTreeObserver();
        public virtual View RootView => this;
        /// <summary>
        /// Every view reports the whole screen's size in this stub, whereas an Android view reports
        /// the size it was laid out to.
        /// </summary>
        public int Height => Android.App.Device.HeightPixels;
        public int Width => Android.App.Device.WidthPixels;
        public Java.Lang.Object WindowToken { get; } = new Java.Lang.Object();

        public event EventHandler<KeyEventArgs> KeyPress;

        /// <summary>The part of the window not covered by the soft keyboard.</summary>
        public void GetWindowVisibleDisplayFrame(Android.Graphics.Rect rect)
        {
            rect.Left = 0;
            rect.Top = 0;
            rect.Right = Width;
            rect.Bottom = Height - Android.Views.InputMethods.InputMethodManager.Instance.KeyboardHeight;
        }

        public void SetLayerType(LayerType type, Android.Graphics.Bitmap paint)
        {
        }

        /// <summary>
        /// Padding and background are ignored in this stub; Android applies them to the view.
        /// </summary>
        public void SetPadding(int left, int top, int right, int bottom)
        {
        }

        public void SetBackgroundResource(int resid)
        {
        }

        /// <summary>
        /// Always true here, whereas Android returns whether the view actually took focus.
        /// </summary>
        public virtual bool RequestFocus() => true;

        public void ClearFocus()
        {
        }

        internal static void LayoutChanged()
        {
            lock (roots)
            {
                roots.RemoveAll(r => !r.TryGetTarget(out _));
                foreach (var r in roots.ToArray())
                    if (r.TryGetTarget(out var view)) view.ViewTreeObserver.DispatchGlobalLayout();
            }
        }

        public class KeyEventArgs : EventArgs
        {
            public KeyEventArgs(KeyEvent e) => Event = e;
            public KeyEvent Event { get; }
            public bool Handled { get; set; }
        }
    }
}

namespace Android.Views.InputMethods
{
    public enum ImeAction { None = 1, Go = 2, Search = 3, Send = 4, Next = 5, Done = 6 }

    [Flags]
    public enum HideSoftInputFlags { None = 0, ImplicitOnly = 1, NotAlways = 2 }

    /// <summary>The soft keyboard: it covers the bottom of the window while shown.</summary>
    public class InputMethodManager : Java.Lang.Object
    {
        public const int KeyboardHeightPixels = 640;

        public static InputMethodManager Instance { get; } = new InputMethodManager();

        public int KeyboardHeight { get; private set; }

        public bool ShowSoftInput(View view, int flags)
        {
            if (KeyboardHeight == 0)
            {
                KeyboardHeight = KeyboardHeightPixels;
                Android.App.Device.Event("keyboard shown");
                View.LayoutChanged();
            }
            return true;
        }

        public bool HideSoftInputFromWindow(Java.Lang.Object windowToken, HideSoftInputFlags flags)
        {
            if (KeyboardHeight == 0) return false;
            KeyboardHeight = 0;
            Android.App.Device.Event("keyboard hidden");
            View.LayoutChanged();
            return true;
        }
    }
}

namespace Android.Widget
{
    using Android.Views;
    using Android.Views.InputMethods;

    public class TextView : View
    {
        public TextView(Context context) : base(context)
        {
        }

        public ImeAction ImeOptions { get; set; }

        public event EventHandler<EditorActionEventArgs> EditorAction;

        /// <summary>The keyboard's action (return) key.</summary>
        public void OnEditorAction(ImeAction action)
        {
            EditorAction?.Invoke(this, new EditorActionEventArgs(action, null));
        }

        public class EditorActionEventArgs : EventArgs
        {
            public EditorActionEventArgs(ImeAction actionId, KeyEvent e)
            {
                ActionId = actionId;
                Event = e;
            }

            public ImeAction ActionId { get; }
            public KeyEvent Event { get; }
            public bool Handled { get; set; }
        }
    }

    public class EditText : TextView
    {
        public EditText(Context context) : base(context)
        {
        }

        /// <summary>
        /// Taking focus shows the soft keyboard in this stub; on Android, requesting focus does not
        /// show the keyboard by itself.
        /// </summary>
        public override bool RequestFocus()
        {
            base.RequestFocus();
            InputMethodManager.Instance.ShowSoftInput(this, 0);
            return true;
        }
    }
}
