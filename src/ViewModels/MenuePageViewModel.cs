/*
 * Backs the side menu, where each public command wraps a private handler built in the constructor.
 * Most handlers first close the menu through the view-supplied HideMenueCommand callback, then
 * navigate with the injected Prism service, open an external document, or clear session state.
 * Data shared with other pages lives in the static GlobalVariables, which handlers read and
 * overwrite to restore the last viewed vehicle or wipe the login.
 */
using System;
using Prism.Commands;
using Prism.Mvvm;
using Prism.Navigation;
using IXVANIA.Models;
using Plugin.FirebasePushNotification;
using Xamarin.Forms;
using IXVANIA.Views;

namespace IXVANIA.ViewModels
{
	public class MenuePageViewModel : BindableBase
	{
		private INavigationService _navigationService;

		public DelegateCommand HideMenue { get; set; }

		/// <summary>
		/// Assigned by the view; the int it returns is ignored, and while it is unset the
		/// null-conditional invoke does nothing.
		/// </summary>
		public Func<int> HideMenueCommand { get; set; }

		public DelegateCommand VehicleOverview { get; set; }

		public DelegateCommand LastQuery { get; set; }

		public DelegateCommand Help { get; set; }

		public DelegateCommand AGB { get; set; }

		public DelegateCommand Impressum { get; set; }

		public DelegateCommand Logout { get; set; }

		public string Username
		{
			get
			{
				// Read from the logged-in user on every get and joined with a single space.
				return GlobalVariables.LoggedInUser.FirstName + " " + GlobalVariables.LoggedInUser.LastName;
			}
		}

		public MenuePageViewModel(INavigationService navigationService)
		{
			_navigationService = navigationService;

			HideMenue = new DelegateCommand(hidemenue);
			VehicleOverview = new DelegateCommand(vehicleOverview);
			LastQuery = new DelegateCommand(lastQuery);
			Help = new DelegateCommand(help);
			AGB = new DelegateCommand(agb);
			Impressum = new DelegateCommand(impressum);
			Logout = new DelegateCommand(logout);
		}

		private void hidemenue()
		{
			HideMenueCommand?.Invoke();
		}

		private void vehicleOverview()
		{
			hidemenue();
			// The leading slash makes this absolute, resetting the stack to the master-detail
			// page.
			_navigationService.NavigateAsync("/MainMasterDetailPage");
		}

		private async void lastQuery()
		{
			// Both last-viewed values are restored before the check, so they are overwritten even
			// when no navigation follows.
			GlobalVariables.SelectedVehicle = GlobalVariables.LastSelectedVehicle;
			GlobalVariables.Reklamation = GlobalVariables.LastReklamation;
			
			if (GlobalVariables.SelectedVehicle != null)
			{
				hidemenue();
				// With no leading slash this route is relative, pushing the shell with the vehicle
				// detail page on the current stack.
				await _navigationService.NavigateAsync("MainMasterDetailPage/VehicleDetailPage");
			}
		}

		private void help()
		{
			// Unlike the other navigating handlers, this one does not close the menu first.
			_navigationService.NavigateAsync("/Tutorial");
		}

		private void agb()
		{
			Device.OpenUri(new Uri("http://terms.example/assets/d_agb.pdf"));
		}

		private async void impressum()
		{
			hidemenue();
			await _navigationService.NavigateAsync("MainMasterDetailPage/ImpressumPage");
		}

		private async void logout()
		{
			hidemenue();
			GlobalVariables.LoggedInUser = null;
			GlobalVariables.Vehicles = null;
			GlobalVariables.UseProductionSystem();
			// Blanks the saved credentials and persists them so the cleared values survive an app
			// restart.
			Application.Current.Properties["username"] = "";
			Application.Current.Properties["password"] = "";
			await Application.Current.SavePropertiesAsync();

			// Drops every push-notification topic this device is subscribed to.
			CrossFirebasePushNotification.Current.UnsubscribeAll();

			// The app URI scheme with an absolute path replaces the whole navigation stack with
			// the login page.
			_navigationService.NavigateAsync("IXVANIA:///LoginPage");
		}
	}
}
