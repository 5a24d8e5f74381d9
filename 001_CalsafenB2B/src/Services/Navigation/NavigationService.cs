/*
 * Shows and dismisses the modal no-connectivity screen above whatever page is the application
 * root. The navigation target is looked up again on each call from Application.Current.MainPage,
 * so it follows any later change of root page. Push and pop both log first through the log service
 * resolved at construction. Both animate on every platform except Android.
 */
using System.Threading.Tasks;

using Calsafen.B2B.Features.NoConnectivity;
using Calsafen.B2B.Services.CustomLog;
using Calsafen.B2B.Services.Dependency;

using Xamarin.Forms;

namespace Calsafen.B2B.Services.Navigation
{
    public class NavigationService : INavigationService
    {
        readonly ILogService logService;

        public NavigationService()
        {
            // This is resolved only once, so ILogService must already be registered when this
            // service is first fetched.
            logService = CustomDependencyService.Instance.Get<ILogService>();
        }

        INavigation FormsNavigation
        {
            get
            {
                // When the root is a NavigationPage, its own navigation stack is used; otherwise
                // the root page's navigation is used.
                if (Application.Current.MainPage is NavigationPage parentNavigationPage)
                {
                    return parentNavigationPage.Navigation;
                }

                return Application.Current.MainPage.Navigation;
            }
        }

        public async Task NavigateToNoConnectivityView()
        {
            logService.Log("Navigating to no connectivity view", nameof(NavigateToNoConnectivityView));

            var noConnectivityView = new NoConnectivityView
            {  
                ViewModel = new NoConnectivityViewModel()
            };

            NavigationPage.SetHasNavigationBar(noConnectivityView, false);
            await PushModalAsync(noConnectivityView);
        }

        private Task PushModalAsync(Page page)
        {
            if (Device.RuntimePlatform == Device.Android)
            {
                return FormsNavigation.PushModalAsync(page, false);
            }

            return FormsNavigation.PushModalAsync(page, true);
        }

        public async Task PopModalAsync()
        {
            logService.Log("Closing no connectivity view", nameof(PopModalAsync));

            // This uses the same platform rule as PushModalAsync, so opening and closing animate
            // alike.
            if (Device.RuntimePlatform == Device.Android)
            {
                await FormsNavigation.PopModalAsync(false);
                return;
            }

            await FormsNavigation.PopModalAsync(true);
        }
    }
}
