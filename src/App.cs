/*
 * Starts the app. RegisterTypes makes the shared dialog service and the navigable pages known to
 * the container. OnInitialized then opens either the login page or the tutorial, depending on a
 * flag kept in the application properties.
 */
using Acr.UserDialogs;
using Prism.Ioc;
using Prism.Unity;
using IXVANIA.Views;
using Xamarin.Forms;

namespace IXVANIA
{
    public class App : PrismApplication
    {
        /// <summary>
        /// Set by the platform before it creates the app.
        /// </summary>
        public static double ScreenHeight;

        /// <summary>
        /// Only the presence of the key counts, not its value. "NavigationPage/LoginPage" builds a
        /// navigation page with the login page as its first page.
        /// </summary>
        protected override async void OnInitialized()
        {
            // The tutorial shows until a login has stored tutorialSkip.
            if (Properties.ContainsKey("tutorialSkip"))
                await NavigationService.NavigateAsync("NavigationPage/LoginPage");
            else
                await NavigationService.NavigateAsync("Tutorial");
        }

        protected override void RegisterTypes(IContainerRegistry containerRegistry)
        {
            // View models that ask for IUserDialogs receive this single shared instance.
            containerRegistry.RegisterInstance<IUserDialogs>(UserDialogs.Instance);

            // Each page is registered under its class name, which is the string NavigateAsync
            // takes, such as "Tutorial" in OnInitialized.
            containerRegistry.RegisterForNavigation<NavigationPage>();
            containerRegistry.RegisterForNavigation<LoginPage>();
            containerRegistry.RegisterForNavigation<Tutorial>();
            containerRegistry.RegisterForNavigation<MainMasterDetailPage>();
            containerRegistry.RegisterForNavigation<VehicleOverviewPage>();
            containerRegistry.RegisterForNavigation<VehicleDetailPage>();
            containerRegistry.RegisterForNavigation<ImpressumPage>();
            containerRegistry.RegisterForNavigation<PreQRScannerPage>();
            containerRegistry.RegisterForNavigation<QRScannerPage>();
            containerRegistry.RegisterForNavigation<CameraPage>();
            containerRegistry.RegisterForNavigation<SignaturePage>();
        }
    }
}
