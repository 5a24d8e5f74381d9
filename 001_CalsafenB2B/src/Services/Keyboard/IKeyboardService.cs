/*
 * Keyboard contract with show and hide events, registration calls, a visibility query and a hide
 * call.
 */
using System;

namespace Calsafen.B2B.Services.Keyboard
{
	public interface IKeyboardService
	{
		event EventHandler<KeyboardEventArgs> KeyboardWillShow;
		event EventHandler<KeyboardEventArgs> KeyboardWillHide;

		void RegisterForKeyboardNotifications();

		void UnRegisterForKeyboardNotifications();

		bool IsShowingKeyboard();

		void HideKeyboard();
	}
}
