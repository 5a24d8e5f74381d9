/*
 * Shows the EntryBorderless control on Android as a native text field with no background and no
 * padding, and turns the keyboard's return key into the control's ReturnEvent. OnElementChanged
 * styles the field, sets the keyboard action button from ReturnType and attaches the key and
 * editor-action handlers. OnElementPropertyChanged updates the action button when ReturnType
 * changes later, and Dispose detaches the handlers.
 */
using Android.Content;
using Android.Views;
using Android.Widget;
using Calsafen.B2B.Controls;
using System;
using System.ComponentModel;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;

[assembly: ExportRenderer(typeof(EntryBorderless), typeof(Calsafen.B2B.Droid.CustomRenderers.EntryBorderlessRenderer))]

namespace Calsafen.B2B.Droid.CustomRenderers
{
    public class EntryBorderlessRenderer : EntryRenderer
    {
        /// <summary>
        /// Set for each new element; both key handlers raise ReturnEvent on whatever element it
        /// holds at that moment.
        /// </summary>
        private EntryBorderless entryBorderless;

        public EntryBorderlessRenderer(Context context) : base(context)
        {
        }

        protected override void Dispose(bool disposing)
        {
            // The handlers come off before base.Dispose releases the native control.
            if (disposing && Control != null)
            {
                Control.KeyPress -= Control_KeyPress;
                Control.EditorAction -= Control_EditorAction;
            }
            base.Dispose(disposing);
        }

        protected override void OnElementChanged(ElementChangedEventArgs<Entry> e)
        {
            base.OnElementChanged(e);

            if (e.NewElement != null)
            {
                // The cast yields null when the new element is a plain Entry rather than an
                // EntryBorderless.
                entryBorderless = e.NewElement as EntryBorderless;

                if (Control != null)
                {
                    // Clearing the background removes the underline the default EditText
                    // background draws, and zero padding lines the text up with the control's
                    // bounds.
                    Control.SetBackgroundResource(Android.Resource.Color.Transparent);
                    Control.SetPadding(0, 0, 0, 0);
                    Control.ImeOptions = GetKeyboardButtonType(entryBorderless.ReturnType);
                    // A reused renderer keeps its control, so the handlers are not added twice.
                    Control.KeyPress -= Control_KeyPress;
                    Control.EditorAction -= Control_EditorAction;
                    Control.KeyPress += Control_KeyPress;
                    Control.EditorAction += Control_EditorAction;
                }
            }
        }

        private void Control_KeyPress(object sender, Android.Views.View.KeyEventArgs e)
        {
            if (e != null)
            {
                // Enter is acted on only at key-up, so one press raises ReturnEvent once rather
                // than on both down and up.
                if (e.Event?.KeyCode == Keycode.Enter && e != null)
                {
                    if (e.Event?.Action == KeyEventActions.Up)
                    {
                        entryBorderless.ReturnEvent?.Invoke(entryBorderless, new EventArgs());
                    }
                }
            }

            // Leaving Handled false lets the key still reach the native field, so typing and its
            // default Enter handling go on as usual.
            e.Handled = false;
        }

        private void Control_EditorAction(object sender, TextView.EditorActionEventArgs e)
        {
            if (e != null)
            {
                // An Enter key event is skipped here because Control_KeyPress already raises
                // ReturnEvent for it; any other editor action, such as tapping the keyboard's
                // action button, raises it below.
                if (e.Event?.KeyCode == Keycode.Enter)
                {
                    return;
                }
            }

            entryBorderless.ReturnEvent?.Invoke(entryBorderless, new EventArgs());
        }

        protected override void OnElementPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            base.OnElementPropertyChanged(sender, e);

            // Only ReturnType changes are handled here; every other property is left to the base
            // renderer.
            if (e.PropertyName == Entry.ReturnTypeProperty.PropertyName)
            {
                var entry = sender as Entry;

                if (Control != null && entry != null)
                {
                    Control.ImeOptions = GetKeyboardButtonType(entry.ReturnType);
                }
            }
        }

        private Android.Views.InputMethods.ImeAction GetKeyboardButtonType(ReturnType returnType)
        {
            // Default maps to Done, so the keyboard always shows an action button; any value not
            // listed throws while ImeOptions is being set.
            switch (returnType)
            {
                case ReturnType.Done:
                    return Android.Views.InputMethods.ImeAction.Done;

                case ReturnType.Go:
                    return Android.Views.InputMethods.ImeAction.Go;

                case ReturnType.Next:
                    return Android.Views.InputMethods.ImeAction.Next;

                case ReturnType.Search:
                    return Android.Views.InputMethods.ImeAction.Search;

                case ReturnType.Send:
                    return Android.Views.InputMethods.ImeAction.Send;
                case ReturnType.Default:
                    return Android.Views.InputMethods.ImeAction.Done;

                default:
                    throw new Exception("Return Type Not Supported");
            }
        }
    }
}
