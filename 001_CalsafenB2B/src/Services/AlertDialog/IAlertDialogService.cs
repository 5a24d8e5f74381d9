/*
 * Contract for showing dialogs: a plain message, a confirmation that returns a bool, and an action
 * sheet that returns a string.
 */
using System.Threading.Tasks;

namespace Calsafen.B2B.Services.AlertDialog
{
	public interface IAlertDialogService
	{
		Task ShowDialogAsync(string title, string message = "", string cancel = "");

		Task<bool> ShowDialogConfirmationAsync(string title, string message = "", string cancel = "", string ok = "");

		Task<string> DisplayActionSheet(string title, string cancel, string[] buttons);
	}
}
