/*
 * Drives the signature screen, where the view supplies SignatureFromStream. The signing command
 * captures the drawn bytes, asks for confirmation, sends them through SignatureService under a
 * loading overlay and then routes the user by outcome. On success the static GlobalVariables are
 * updated, either flagging the selected vehicle confirmed in QR-code login mode or clearing
 * vehicle and Reklamation otherwise. Back navigation differs by platform, and arriving here by
 * going back redirects at once to the vehicle overview.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using Acr.UserDialogs;
using Newtonsoft.Json;
using Prism.Commands;
using Prism.Mvvm;
using Prism.Navigation;
using Prism.Services;
using IXVANIA.Models;
using IXVANIA.Services;
using Xamarin.Forms;

namespace IXVANIA.ViewModels
{
	public class SignaturePageViewModel : BindableBase, INavigationAware, INavigatedAware, INavigatingAware
	{
		private INavigationService _navigationService;
		private readonly IPageDialogService _dialogservice;
		private  SignatureService _signatureService;
		private readonly IUserDialogs _dialogs;

		/// <summary>
		/// Set by the view; signing calls it without a null check, so it must be assigned before
		/// the command fires.
		/// </summary>
		public Func<Task<byte[]>> SignatureFromStream { get; set; }
		public byte[] Signature { get; set; }

		public String Test { get; set; }

		public DelegateCommand SignatureCommand { get; set; }
		public DelegateCommand AGBCommand { get; set; }
		public DelegateCommand Back { get; set; }

		public SignaturePageViewModel(INavigationService navigationService, IPageDialogService dialogService, IUserDialogs dialogs)
		{
			_navigationService = navigationService;
			_dialogservice = dialogService;
			_signatureService = new SignatureService();
			_dialogs = dialogs;

			SignatureCommand = new DelegateCommand(signing);
			AGBCommand = new DelegateCommand(agb);
			Back = new DelegateCommand(back);

		}

        private void agb()
        {
			Device.OpenUri(new Uri("http://terms.example/assets/d_agb.pdf"));
		}

		private void back()
        {
			// On iOS an absolute route rebuilds the stack to the vehicle detail page; other
			// platforms simply pop.
			if (Device.RuntimePlatform == Device.iOS)
            {
				_navigationService.NavigateAsync("/MainMasterDetailPage/VehicleDetailPage");
			}
			else
            {
				_navigationService.GoBackAsync();
			}
        }
        private async void signing()
		{
			Signature = await SignatureFromStream();

			// A null result counts as an empty signature pad and is rejected with an error alert.
			if (Signature != null)
			{
				var confirmed = await _dialogservice.DisplayAlertAsync("Achtung", "Die Unterschrift wird an Taldafen übermittelt und der Auftrag als abgeschlossen markiert", "Fortsetzen", "Abbrechen");
				// Choosing cancel ends the method with nothing sent.
				if (confirmed)
				{
					var sent = false;
					// Disposing the handle at the end of the using block hides the overlay before
					// any result alert appears.
					using (var d = _dialogs.Loading("Sende Daten", show: true))
					{
						sent = await _signatureService.SendSignature(Signature);
					}


					if (sent)
					{
						await _dialogservice.DisplayAlertAsync("Bestätigt", "Die Abholung wurde erfolgreich bestätigt", "OK");
						// QR-code logins keep the vehicle selected, flag it confirmed locally and
						// return to its detail page; otherwise the selection is cleared and the
						// user returns to the shell.
						if (GlobalVariables.QRCodeLogin)
                        {
							GlobalVariables.SelectedVehicle.ProtocolConfirmed = 1;
							_navigationService.NavigateAsync("/VehicleDetailPage");
						}
						else
                        {
							GlobalVariables.SelectedVehicle = null;
							GlobalVariables.Reklamation = null;
							_navigationService.NavigateAsync("/MainMasterDetailPage");
						}

					}
					else
					{
						// Any false result from SendSignature ends here; the user stays on the
						// page and can sign again.
						await _dialogservice.DisplayAlertAsync("Fehler", "Beim Versand ist ein Fehler aufgetreten. Bitte überprüfen Sie Ihre Internetverbindung oder versuchen Sie es später nocheinmal", "OK");
					}
				}




			}
			else
			{
				await _dialogservice.DisplayAlertAsync("Fehler", "Ein leeres Signatur-Feld ist nicht zulässig", "OK");
			}
		}

		public void OnNavigatedFrom(NavigationParameters parameters)
		{

		}

		public void OnNavigatedTo(NavigationParameters parameters)
		{
			// Returning by back navigation skips this page and goes straight to the vehicle
			// overview.
			if (parameters.GetNavigationMode() == NavigationMode.Back)
			{
				_navigationService.NavigateAsync("/MainMasterDetailPage/VehicleOverviewPage");
			}
		}

		public void OnNavigatingTo(NavigationParameters parameters)
		{
		}


	}
}
