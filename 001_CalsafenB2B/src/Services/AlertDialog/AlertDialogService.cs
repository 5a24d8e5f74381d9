/*
 * Shows alerts, confirmations and action sheets on the current main page. Each public method runs
 * the dialog on the UI thread through an InvokeOnMainThread helper and returns a task that
 * completes once the user closes the dialog. Empty cancel or ok labels fall back to the localised
 * Strings values.
 */
using Calsafen.B2B.Resources;
using System;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace Calsafen.B2B.Services.AlertDialog
{
    public class AlertDialogService : IAlertDialogService
    {
        public async Task ShowDialogAsync(string title, string message = "", string cancel = "")
        {
            // A single-button alert always gets a label, defaulting to Strings.AlertOk.
            if (string.IsNullOrEmpty(cancel))
            {
                cancel = Strings.AlertOk;
            }

            await this.InvokeOnMainThread(async () => {
                await Application.Current.MainPage.DisplayAlert(title, message, cancel);
            });
        }

        public async Task<bool> ShowDialogConfirmationAsync(string title, string message = "", string cancel = "", string ok = "")
        {
            if (string.IsNullOrEmpty(cancel))
            {
                cancel = Strings.AlertCancel;
            }

            if (string.IsNullOrEmpty(ok))
            {
                ok = Strings.AlertOk;
            }

            return await this.InvokeOnMainThread(() => {
                // DisplayAlert gives true when the ok button is chosen and false for cancel.
                return Application.Current.MainPage.DisplayAlert(title, message, ok, cancel);
            });
        }

        public async Task<string> DisplayActionSheet(string title, string cancel, string[] buttons)
        {
            return await this.InvokeOnMainThread(() =>
            {
                // The null argument means the sheet shows no destructive button.
                return Application.Current.MainPage.DisplayActionSheet(title, cancel, null, buttons);
            });
        }

        #region Private methods

        /// <summary>
        /// The action is queued on the UI thread. Its awaited result is handed to a
        /// TaskCompletionSource, so a caller on any thread can await the value.
        /// </summary>
        private Task<T> InvokeOnMainThread<T>(Func<Task<T>> action)
        {
            var tcs = new TaskCompletionSource<T>();
            Device.BeginInvokeOnMainThread(async () =>
            {
                tcs.SetResult(await action());
            });
            return tcs.Task;
        }

        /// <summary>
        /// Completes when the task that action returns completes, with its error if it fails, so
        /// awaiting it waits for the dialog to be closed.
        /// </summary>
        private Task InvokeOnMainThread(Func<Task> action)
        {
            var tcs = new TaskCompletionSource<Task>();
            Device.BeginInvokeOnMainThread(() =>
            {
                tcs.SetResult(action());
            });
            return tcs.Task.Unwrap();
        }

        #endregion
    }
}
