/*
 * Checks the alert-dialog service on the test phone's main page by starting a call, reading the
 * dialog it leaves in Platform.Dialog, choosing a button and then checking what the call's task
 * returns: false for Cancel on a confirmation, the chosen option for an action sheet, and an alert
 * that completes only once Ok is chosen.
 */
using Calsafen.B2B.Services.AlertDialog;
using Calsafen.B2B.Services.Dependency;
using Xamarin.Forms.Platform.Android;
using Xunit;

namespace Calsafen.B2B.Tests
{
    [Collection("phone")]
    public class DialogServiceTests
    {
        static PendingDialog Shown()
        {
            // Polls every 50 ms and stops after 100 tries, about five seconds, so a dialog that
            // never appears fails the test instead of hanging it.
            for (var i = 0; i < 100 && Platform.Dialog == null; i++) Thread.Sleep(50);
            return Platform.Dialog ?? throw new Xunit.Sdk.XunitException("no dialog was shown");
        }

        [Fact]
        public async Task DialogService_ShowsAlertConfirmationAndActionSheetOnTheMainPage()
        {
            FormsApp.Start();
            var dialogs = CustomDependencyService.Instance.Get<IAlertDialogService>();

            var confirmation = dialogs.ShowDialogConfirmationAsync("Borrar", "¿Seguro?");
            var shown = Shown();
            Assert.Equal(new[] { "Ok", "Cancel" }, shown.Buttons);
            Assert.Equal("¿Seguro?", shown.Message);
            shown.Choose("Cancel");
            Assert.False(await confirmation);

            var sheet = dialogs.DisplayActionSheet("Pedido", "Cancel", new[] { "PDF", "CSV" });
            Assert.True(Shown().Choose("CSV"));
            Assert.Equal("CSV", await sheet);

            var alert = dialogs.ShowDialogAsync("Aviso", "Hecho");
            shown = Shown();
            Assert.Equal(new[] { "Ok" }, shown.Buttons);
            // The 300 ms delay bounds the wait, so an alert whose task completes early fails the
            // next assert and the test does not block on it.
            await Task.WhenAny(alert, Task.Delay(300));
            Assert.False(alert.IsCompleted, "the alert is awaited until it is closed");
            shown.Choose("Ok");
            await alert;
        }
    }
}
