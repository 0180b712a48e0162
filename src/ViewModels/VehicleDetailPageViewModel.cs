/*
 * Backs a vehicle detail page and decides which status indicators and complaint controls it shows,
 * using the selected vehicle held in GlobalVariables. Each refresh reads a numeric complaint
 * status from ReklamationService and maps it onto a set of bindable flags. From the second refresh
 * on, it first reloads the vehicle from VehicleService by its order number. The constructor and
 * both navigation callbacks start a refresh, and the query command creates a complaint, opens the
 * phone dialer and refreshes again. Other commands open the camera page, the signature page or the
 * platform maps app for the vehicle's address.
 */
using Acr.UserDialogs;
using Prism.Commands;
using Prism.Mvvm;
using Prism.Navigation;
using Prism.Services;
using System;
using Xamarin.Forms;
using IXVANIA.Models;
using System.Collections.ObjectModel;
using IXVANIA.Services;
using System.Threading.Tasks;
using System.Net;

namespace IXVANIA.ViewModels
{
    public class VehicleDetailPageViewModel : BindableBase, INavigationAware
    {
        private readonly INavigationService _navigationService;
        private readonly IPageDialogService _dialogService;
        private readonly ReklamationService _reklamationService;
        private readonly VehicleService _vehicleService;
        /// <summary>
        /// Taken once from the selected vehicle in the constructor, so a later reload of
        /// GlobalVariables.SelectedVehicle does not replace this collection.
        /// </summary>
        private ObservableCollection<VehicleImage> _images;
        IUserDialogs _dialogs;
        /// <summary>
        /// True only while refreshReklamation is running.
        /// </summary>
        private bool _isReklamationRefreshing;
        private bool _cameraIcon;
        private bool _greenDot;
        private bool _yellowDot;
        private bool _redTriangle;
        private bool _queryButtonVisible;
        private bool _queryButtonEnabled;

        public string Title
        {
            get
            {
                return "Auf.Nr.: " + GlobalVariables.SelectedVehicle.OrderNr;
            }
        }

        public DelegateCommand StartNavigationCommand { get; set; }
        public DelegateCommand RefreshReklamationCommand { get; set; }
        public DelegateCommand SignatureCommand { get; set; }
        public DelegateCommand Back { get; set; }
        public DelegateCommand QueryCommand { get; set; }
        public DelegateCommand DokuCommand { get; set; }

        public Vehicle SelectedVehicle
        {
            get
            {
                return GlobalVariables.SelectedVehicle;
            }
        }

        public bool CameraIcon
        {
            get
            {
                return _cameraIcon;
            }
            set
            {
                SetProperty(ref _cameraIcon, value);
            }
        }

        public bool GreenDot
        {
            get
            {
                return _greenDot;
            }
            set
            {
                SetProperty(ref _greenDot, value);
            }
        }

        public bool YellowDot
        {
            get
            {
                return _yellowDot;
            }
            set
            {
                SetProperty(ref _yellowDot, value);
            }
        }

        public bool RedTriangle
        {
            get
            {
                return _redTriangle;
            }
            set
            {
                SetProperty(ref _redTriangle, value);
            }
        }

        public bool QueryButtonVisible
        {
            get
            {
                return _queryButtonVisible;
            }
            set
            {
                SetProperty(ref _queryButtonVisible, value);
            }
        }

        public bool QueryButtonEnabled
        {
            get
            {
                return _queryButtonEnabled;
            }
            set
            {
                SetProperty(ref _queryButtonEnabled, value);
            }
        }

        public bool IsReklamationRefreshing
        {
            get
            {
                return _isReklamationRefreshing;
            }
            set
            {
                SetProperty(ref _isReklamationRefreshing, value);
            }
        }

        public ObservableCollection<VehicleImage> Images
        {
            get { return _images; }
            set
            {
                SetProperty(ref _images, value);
            }
        }

        /// <summary>
        /// Makes the first refresh reuse the vehicle already in GlobalVariables; it is cleared only
        /// after a refresh finishes, so a call that starts before then also skips the reload.
        /// </summary>
        bool firstLoad = true;

        /// <summary>
        /// GlobalVariables.SelectedVehicle must be set before construction, since its Images are
        /// read here. The refresh at the end is not awaited, so the constructor returns before the
        /// status arrives.
        /// </summary>
        public VehicleDetailPageViewModel(INavigationService navigationService, IPageDialogService dialogService, IUserDialogs dialogs)
        {
            _navigationService = navigationService;
            _dialogService = dialogService;
            _reklamationService = new ReklamationService();
            _vehicleService = new VehicleService();
            _images = GlobalVariables.SelectedVehicle.Images;
            _dialogs = dialogs;

            StartNavigationCommand = new DelegateCommand(startNavigation);
            RefreshReklamationCommand = new DelegateCommand(async () => await refreshReklamation());
            SignatureCommand = new DelegateCommand(startSigning);
            Back = new DelegateCommand(back);
            QueryCommand = new DelegateCommand(query);
            DokuCommand = new DelegateCommand(doku);
            refreshReklamation();
        }

        /// <summary>
        /// Tries one more GoBackAsync when the first reports failure, and nothing more if the
        /// second also fails.
        /// </summary>
        public async void back()
        {
            if (!await _navigationService.GoBackAsync())
            {
                await _navigationService.GoBackAsync();
            }
        }

        /// <summary>
        /// The status is fetched separately from the refresh, only to pick the dialog text. For
        /// example, a status of 20 shows the start text, and 50 or more shows the closing text.
        /// </summary>
        private async void query()
        {
            _dialogs.ShowLoading("Daten abrufen");
            int reklamationStatus = await _reklamationService.GetReklamationStatus();
            _dialogs.HideLoading();

            bool call = false;

            string title = "";
            string body = "";

            if (reklamationStatus >= 50)
            {
                title = "Reklamation abschließen";
                body = "Der Abschluss der Reklamation erfolgt in Zusammenarbeit mit dem Support.";
            }
            else
            {
                title = "Reklamation starten";
                body = "Dieser Vorgang muss bei unserem Support telefonisch freigeschaltet werden.";
            }

            // Returns true only when the user taps the accept button "Anrufen".
            call = await _dialogService.DisplayAlertAsync(title, body, "Anrufen", "Abbrechen");

            if (call)
            {
                _dialogs.ShowLoading("Lade Reklamation");
                bool sendNotification = await _reklamationService.CreateReklamation();
                _dialogs.HideLoading();
                // The dialer opens and the indicators refresh only after the server accepted the
                // new complaint; otherwise only an error alert is shown.
                if (sendNotification)
                {
                    Device.OpenUri(new Uri("tel:+490000000000"));
                    await refreshReklamation();
                }
                else
                {
                    await _dialogService.DisplayAlertAsync("Server nicht erreichbar", "Der Server ist zurzeit nicht erreichbar. Versuchen Sie es später noch einmal.", "OK");
                }
            }
        }

        private async void doku()
        {
            await _navigationService.NavigateAsync("CameraPage");
        }

        /// <summary>
        /// On iOS the absolute path "/SignaturePage" makes it the new navigation root, while other
        /// platforms push it onto the current stack. Neither call is awaited.
        /// </summary>
        private async void startSigning()
        {
            if (Device.RuntimePlatform == Device.iOS)
            {
                _navigationService.NavigateAsync("/SignaturePage");
            }
            else
            {
                _navigationService.NavigateAsync("SignaturePage");
            }
        }

        /// <summary>
        /// Sets the busy flag, optionally reloads the vehicle, then maps the status to the
        /// indicator flags before clearing the busy flag.
        /// </summary>
        private async Task refreshReklamation()
        {
            IsReklamationRefreshing = true;

            // Read before the reload so the same order number is used to fetch the fresh vehicle.
            string orderNr = GlobalVariables.SelectedVehicle.OrderNr;
            if (!firstLoad)
            {
                GlobalVariables.SelectedVehicle = await _vehicleService.GetVehicle(orderNr);
            }

            int reklamationStatus = await _reklamationService.GetReklamationStatus();
            switch (reklamationStatus)
            {
                // Status 10 and status 50 produce the same state: query button shown and enabled,
                // yellow dot only.
                case 10:
                    QueryButtonVisible = true;
                    QueryButtonEnabled = true;
                    CameraIcon = false;
                    GreenDot = false;
                    YellowDot = true;
                    RedTriangle = false;
                    break;

                // Hides the query button and shows only the camera icon.
                case 20:
                    QueryButtonVisible = false;
                    QueryButtonEnabled = false;
                    CameraIcon = true;
                    GreenDot = false;
                    YellowDot = false;
                    RedTriangle = false;
                    break;

                case 50:
                    QueryButtonVisible = true;
                    QueryButtonEnabled = true;
                    CameraIcon = false;
                    GreenDot = false;
                    YellowDot = true;
                    RedTriangle = false;
                    break;

                // Hides the query button and clears the dots, but leaves CameraIcon as the
                // previous refresh set it.
                case 100:
                    QueryButtonVisible = false;
                    QueryButtonEnabled = false;
                    GreenDot = false;
                    YellowDot = false;
                    RedTriangle = false;
                    break;

                // Leaves every flag from the previous refresh unchanged.
                case 110:
                    break;

                // Any other status shows an enabled query button with no indicator.
                default:
                    QueryButtonVisible = true;
                    QueryButtonEnabled = true;
                    CameraIcon = false;
                    GreenDot = false;
                    YellowDot = false;
                    RedTriangle = false;
                    break;
            }
            
            IsReklamationRefreshing = false;
            firstLoad = false;
            RaisePropertyChanged("Reklamation");
            // SelectedVehicle reads through to GlobalVariables, so this notification makes
            // bindings pick up the vehicle reloaded above.
            RaisePropertyChanged(nameof(SelectedVehicle));
        }

        /// <summary>
        /// Joins city, postal code, street and country with spaces and hands the result to the
        /// platform maps app.
        /// </summary>
        private void startNavigation()
        {
            var mapQuery = GlobalVariables.SelectedVehicle.City + " " + GlobalVariables.SelectedVehicle.Postalcode + " " + GlobalVariables.SelectedVehicle.Street + " " + GlobalVariables.SelectedVehicle.Country;
            switch (Device.RuntimePlatform)
            {
                // Spaces become '+' before URL encoding, which then turns each '+' into "%2B". For
                // example, "A 1 B" becomes "A%2B1%2BB".
                case (Device.Android):
                    Device.OpenUri(new Uri(
                        string.Format("geo:0,0?q={0}", WebUtility.UrlEncode(mapQuery.Replace(" ", "+")))));
                    break;
                // Spaces become '-', which URL encoding leaves unchanged. For example, "A 1 B"
                // becomes "A-1-B".
                case (Device.iOS):
                    Device.OpenUri(new Uri(
                        string.Format("http://maps.apple.com/?q={0}", WebUtility.UrlEncode(mapQuery.Replace(" ", "-")))));
                    break;
                // Other platforms open nothing.
                default:
                    break;
            }
        }

        public void OnNavigatedFrom(NavigationParameters parameters)
        {
        }

        /// <summary>
        /// Redirects to the vehicle overview when no vehicle is selected, because the refresh
        /// dereferences it.
        /// </summary>
        public void OnNavigatedTo(NavigationParameters parameters)
        {
            if (GlobalVariables.SelectedVehicle == null)
            {
                _navigationService.NavigateAsync("VehicleOverviewPage");
                return;
            }
            // Skipped when the vehicle is null and a redirect was just started; both
            // OnNavigatingTo and OnNavigatedTo trigger a refresh on each arrival.
            refreshReklamation();
        }

        /// <summary>
        /// Same guard as OnNavigatedTo; the refresh it starts is not awaited.
        /// </summary>
        public void OnNavigatingTo(NavigationParameters parameters)
        {
            if (GlobalVariables.SelectedVehicle == null)
            {
                _navigationService.NavigateAsync("VehicleOverviewPage");
                return;
            }
            refreshReklamation();
        }
    }
}
