/*
 * Contract to load, save and remove the stored User; removal is synchronous.
 */
using Calsafen.B2B.Model;
using System.Threading.Tasks;

namespace Calsafen.B2B.Services
{
	public interface IUserService
	{
		Task<User> GetUserAsync();

		Task SaveUserAsync(User user);

		void RemoveUser();
	}
}
