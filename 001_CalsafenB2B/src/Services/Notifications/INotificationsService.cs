/*
 * Push notification contract: register with tags, unregister, clear notifications, and an untyped
 * registration id.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Calsafen.B2B.Services.Notifications
{
	public interface INotificationsService
	{
		object RegistrationID { get; set; }

		Task RegisterForPushNotifications(IEnumerable<string> tags);

		Task UnregisterForPushNotifications();

		Task ClearNotifications();
	}
}
