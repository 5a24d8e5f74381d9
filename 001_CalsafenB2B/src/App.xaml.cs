/*
 * Builds the application shell. The constructor loads the XAML resources and registers the service
 * implementations with the Forms dependency service. It then fixes every culture setting to
 * Spanish (Spain) and installs a navigation stack rooted at the main view, so registration always
 * runs before the main view and its view model are created. OnStart starts the App Center
 * analytics, crash and distribution modules, then switches distribution off.
 */
using System;
using System.Globalization;

using Microsoft.AppCenter;
using Microsoft.AppCenter.Analytics;
using Microsoft.AppCenter.Crashes;
using Microsoft.AppCenter.Distribute;

using Calsafen.B2B.Controls;
using Calsafen.B2B.Features.Main;
using Calsafen.B2B.Services.AlertDialog;
using Calsafen.B2B.Services.CustomLog;
using Calsafen.B2B.Services.Dependency;
using Calsafen.B2B.Services.Notifications;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;

[assembly: XamlCompilation(XamlCompilationOptions.Compile)]

namespace Calsafen.B2B
{
    public partial class App : Application
    {
        public App()
        {
            InitializeComponent();

            CustomDependencyService.Instance.RegisterDependencies();
            SetCulture("es-es");

            InitNavigation();
        }

        public void InitNavigation()
        {
            var navigationPage = new NavigationPage(new MainView { ViewModel = new MainViewModel() });
            // The bar is hidden on the root page rather than on the NavigationPage, because the
            // setting is read per page; pages pushed later keep the default bar.
            NavigationPage.SetHasNavigationBar(navigationPage.CurrentPage, false);

            MainPage = navigationPage;
        }

        protected override void OnStart()
        {
            AppCenter.Start("ios={ios-app-secret};" +
                            "android={android-app-secret};" +
                            "uwp={uwp-app-secret};",
                            typeof(Analytics), typeof(Crashes), typeof(Distribute));

            // Se desactiva por si alguien actualiza la app y la funcionalidad se le vuelva a activar
            Distribute.SetEnabledAsync(false);
        }
        protected override void OnSleep()
        {
        }

        protected override void OnResume()
        {
        }
        private void SetCulture(String nameCulture)
        {
            // All four are set so that the current thread and threads started afterwards both
            // format numbers and dates, and pick resources, as es-ES.
            CultureInfo.CurrentCulture = CultureInfo.GetCultureInfo(nameCulture);
            CultureInfo.CurrentUICulture = CultureInfo.GetCultureInfo(nameCulture);
            CultureInfo.DefaultThreadCurrentCulture = CultureInfo.GetCultureInfo(nameCulture);
            CultureInfo.DefaultThreadCurrentUICulture = CultureInfo.GetCultureInfo(nameCulture);
        }
    }
}
