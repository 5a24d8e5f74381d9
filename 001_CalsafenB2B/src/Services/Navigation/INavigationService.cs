/*
 * Navigation contract with two operations: opening the no-connectivity view and popping a modal
 * page.
 */
using System.Threading.Tasks;

namespace Calsafen.B2B.Services.Navigation
{
	public interface INavigationService
	{
		Task NavigateToNoConnectivityView();

		Task PopModalAsync();
	}
}
