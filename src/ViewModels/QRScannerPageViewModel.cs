/*
 * Drives the QR scanner page. Once a code is read it stops scanning, parses the code, logs in with
 * it through LoginService, loads the matching vehicle through VehicleService and opens the vehicle
 * detail page. On success the logged-in user, the QR login flag, the selected vehicle and a new
 * Reklamation are stored in GlobalVariables, and the tutorial-skip property is saved. Every
 * rejection or failure hides the loading dialog and navigates back.
 */
using System;
using ZXing;
using Prism.Mvvm;
using Prism.Navigation;
using Xamarin.Forms;
using Prism.Services;
using IXVANIA.Services;
using Acr.UserDialogs;
using IXVANIA.Models;

namespace IXVANIA.ViewModels
{
    public class QRScannerPageViewModel : BindableBase, INavigationAware, INavigatedAware, INavigatingAware
    {
        private readonly INavigationService _navigationService;
        private readonly IPageDialogService _dialogService;
        private LoginService _loginService;
        private VehicleService _vehicleService;
        private IUserDialogs _dialogs;

        public QRScannerPageViewModel(INavigationService navigationService, IPageDialogService dialogService, IUserDialogs dialogs)
        {
            _navigationService = navigationService;
            _dialogService = dialogService;
            _loginService = new LoginService();
            _dialogs = dialogs;
        }

        /// <summary>
        /// Both start true. Cancel and QRScanResultCommand set them false through the properties,
        /// which raise PropertyChanged only when the value actually changes.
        /// </summary>
        private bool isAnalyzing = true;
        private bool isScanning = true;

        /// <summary>
        /// Read by QRScanResultCommand, so it must hold the scanned result before that command
        /// runs; a null Result throws inside the try and ends in the catch.
        /// </summary>
        public Result Result { get; set; }
        public bool IsAnalyzing
        {
            get { return isAnalyzing; }
            set { if (!Equals(isAnalyzing, value)) { isAnalyzing = value; RaisePropertyChanged(nameof(IsAnalyzing)); } }
        }

        public bool IsScanning
        {
            get { return isScanning; }
            set { if (!Equals(isScanning, value)) { isScanning = value; RaisePropertyChanged(nameof(IsScanning)); } }
        }

        public Command Cancel => new Command(() =>
        {
            IsAnalyzing = false;
            IsScanning = false;
            _navigationService.GoBackAsync();
        });

        public Command QRScanResultCommand => new Command(() =>
        {
            // Scanning is switched off before any processing, so it stays off for the rest of this
            // flow whether it succeeds or fails.
            IsAnalyzing = false;
            IsScanning = false;
            Device.BeginInvokeOnMainThread(async () =>
            {
                _dialogs.ShowLoading("QR-Code wird verarbeitet bitte warten");
                try
                {
                    var codeResult = Result.Text;
                    // Doubled separators are collapsed first: "A1##12#34" becomes "A1#12#34" and
                    // splits into "A1", "12" and "34". Replace works in one pass, so "###" turns
                    // into "##" and still yields an empty part.
                    codeResult = codeResult.Replace("##", "#");
                    string[] splitQRCode = codeResult.Split('#');

                    // Exactly three parts are required; any other count goes back without a
                    // message and without contacting the server.
                    if(splitQRCode.Length != 3)
                    {
                        _dialogs.HideLoading();
                        _navigationService.GoBackAsync();
                        return;
                    }

                    string orderNr = splitQRCode[0];
                    // Convert.ToDecimal throws on a non-numeric part, which lands in the catch.
                    decimal idVehicle = Convert.ToDecimal(splitQRCode[1]);
                    decimal idAddress = Convert.ToDecimal(splitQRCode[2]);

                    // The whole normalised code is sent for login, not just the order number.
                    var login = await _loginService.CheckLoginQR(codeResult);

                    // If CheckLoginQR returned null, or either text is null, these reads throw and
                    // the catch takes over; empty texts get default wording for the alerts below.
                    if (login.MessageTitle.Length == 0)
                        login.MessageTitle = "Fehler";

                    if (login.Message.Length == 0)
                        login.Message = "Unbekannter Fehler";

                    //Verbindung aufbauen nicht möglich
                    if (login.User == null)
                    {
                        _dialogs.HideLoading();
                        await _dialogService.DisplayAlertAsync(login.MessageTitle, login.Message, "OK");
                        _navigationService.GoBackAsync();
                        return;
                    }

                    //Login nicht möglich
                    if (!login.LoginAllowed)
                    {
                        _dialogs.HideLoading();
                        await _dialogService.DisplayAlertAsync(login.MessageTitle, login.Message, "OK");
                        _navigationService.GoBackAsync();
                        return;
                    }

                    // The user is stored before the vehicle lookup, and the catch resets both
                    // values if that lookup fails.
                    GlobalVariables.LoggedInUser = login.User;
                    GlobalVariables.QRCodeLogin = true;
                    _vehicleService = new VehicleService();

                    // Saved to the application properties so the tutorial stays marked as skipped
                    // on later launches.
                    Application.Current.Properties["tutorialSkip"] = "YES";
                    await Application.Current.SavePropertiesAsync();

                    // Looked up with the three parsed parts of the code.
                    var vehicle = await _vehicleService.GetVehicle(orderNr, idVehicle, idAddress);


                    if (vehicle != null)
                    {
                        GlobalVariables.SelectedVehicle = vehicle;
                        GlobalVariables.Reklamation = new Reklamation();

                        _dialogs.HideLoading();
                        // The leading slash makes Prism navigate absolutely, replacing the
                        // navigation stack with the detail page.
                        await _navigationService.NavigateAsync("/VehicleDetailPage");
                    }
                    else
                        throw new Exception("Vehicle is null");
                }
                catch(Exception x)
                {
                    // Every failure, including a missing vehicle or bad key, closes the loading
                    // dialog, drops the QR login and returns without a message.
                    GlobalVariables.LoggedInUser = null;
                    GlobalVariables.QRCodeLogin = false;
                    _dialogs.HideLoading();
                    _navigationService.GoBackAsync();
                }
            });
        });

        public void OnNavigatedFrom(NavigationParameters parameters)
        {
        }

        public void OnNavigatedTo(NavigationParameters parameters)
        {
        }

        public void OnNavigatingTo(NavigationParameters parameters)
        {
        }
    }
}
