/*
 * Contract for registering dependencies and resolving a service by reference type.
 */
namespace Calsafen.B2B.Services.Dependency
{
	public interface IDependencyService
	{
		T Get<T>() where T : class;

		void RegisterDependencies();
	}
}
