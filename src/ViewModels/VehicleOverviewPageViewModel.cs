/*
 * View model for a vehicle list page. It loads vehicles from VehicleService, keeps the unfiltered
 * list in _backup, and narrows the shown list to match the search text. Selecting a vehicle
 * fetches its full record and opens the detail page. State is shared with other pages through
 * GlobalVariables. The view supplies the RefreshList and ShowMenueCommand callbacks, which are
 * called to redraw the list and to open the menu.
 */
using System;
using System.Collections.ObjectModel;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Input;
using Acr.UserDialogs;
using Prism.Commands;
using Prism.Mvvm;
using Prism.Navigation;
using Prism.Services;
using IXVANIA.Models;
using IXVANIA.Services;
using Xamarin.Forms;

namespace IXVANIA.ViewModels
{
    public class VehicleOverviewPageViewModel : BindableBase, INavigationAware
    {
        public int TileHight
        {
            get
            {
                // Sixty percent of the screen height, truncated to an int; for example, a
                // ScreenHeight of 800 gives 480.
                return (int)(App.ScreenHeight / 100.0 * 60.0);
            }
        }

        private ObservableCollection<Vehicle> _vehicles;
        /// <summary>
        /// Holds the unfiltered list. The Vehicles setter assigns it and the SearchText setter
        /// filters from it.
        /// </summary>
        private ObservableCollection<Vehicle> _backup;

        private readonly INavigationService _navigationService;
        private IPageDialogService _dialogService;

        private readonly VehicleService _vehicleService;
        private readonly IUserDialogs _dialogs;

        private bool _isRefreshing;
        /// <summary>
        /// Stops a second refresh from starting while one is still loading.
        /// </summary>
        private bool refreshRunning = false;

        public bool IsRefreshing
        {
            get { return _isRefreshing; }
            set { SetProperty(ref _isRefreshing, value); }
        }

        public string SearchText
        {
            get { return _searchtext; }
            set
            {
                SetProperty(ref _searchtext, value);

                // Filtering does nothing until a list has been loaded.
                if (_vehicles == null || _backup == null)
                    return;

                // Assigns the field directly, so no change notification is raised for Vehicles and
                // _backup is left as it is.
                _vehicles = new ObservableCollection<Vehicle>();

                // Matches are case-insensitive substrings of Title or OrderNr, so "ab" matches
                // "XAbY". Because the text goes into Like, any % or _ the user types acts as a
                // wildcard. Empty text puts back the _backup instance itself.
                if (_searchtext.Length > 0)
                {
                    foreach (Vehicle p in _backup)
                        if (Like(p.Title, '%' + _searchtext + '%') || Like(p.OrderNr, '%' + _searchtext + '%'))
                            _vehicles.Add(p);
                }
                else
                    _vehicles = _backup;
                // This callback is the only signal the view gets that the filtered list has
                // changed.
                RefreshList?.Invoke();
            }
        }

        public Action<Vehicle> ItemSelected { get; set; }
        ICommand vehicleSelected;
        /// <summary>
        /// The command is created on first access and cached after that.
        /// </summary>
        public ICommand VehicleSelected =>
            vehicleSelected ?? (vehicleSelected = new Command<Vehicle>(async item =>
            {
                await SelectVehicle(item);
            }));

        async Task SelectVehicle(Vehicle vehicle)
        {
            if (vehicle != null)
            {
                using (var progress = _dialogs.Loading("Daten abrufen"))
                {
                    // The full vehicle is fetched by OrderNr while the loading dialog is shown. If
                    // it comes back null, nothing is navigated to.
                    GlobalVariables.SelectedVehicle = await _vehicleService.GetVehicle(vehicle.OrderNr);

                    if (GlobalVariables.SelectedVehicle != null)
                    {
                        // Each selection starts a new Reklamation. The Last* globals point to
                        // these same objects.
                        GlobalVariables.Reklamation = new Reklamation();

                        GlobalVariables.LastSelectedVehicle = GlobalVariables.SelectedVehicle;
                        GlobalVariables.LastReklamation = GlobalVariables.Reklamation;
                        GC.Collect();

                        await _navigationService.NavigateAsync("VehicleDetailPage", null, null, true);
                    }
                }
            }
        }

        public DelegateCommand RefreshCommand { get; set; }

        public DelegateCommand LogoutCommand { get; set; }

        public DelegateCommand ImpressumCommand { get; set; }

        public DelegateCommand ShowMenue { get; set; }

        public DelegateCommand Refresh { get; set; }

        public ObservableCollection<Vehicle> Vehicles
        {
            get { return _vehicles; }
            set
            {
                SetProperty(ref _vehicles, value);
                // _backup becomes the same instance as the new list, so every assignment through
                // this setter replaces the unfiltered source.
                _backup = _vehicles;
                RefreshList?.Invoke();
            }
        }

        public Func<int> RefreshList { get; set; }
        public Func<int> ShowMenueCommand { get; set; }
        string _searchtext = "";

        public VehicleOverviewPageViewModel(INavigationService navigationService, IPageDialogService dialogService, IUserDialogs dialogs)
        {
            _navigationService = navigationService;
            _dialogService = dialogService;
            _vehicleService = new VehicleService();
            _dialogs = dialogs;

            RefreshCommand = new DelegateCommand(refresh);
            LogoutCommand = new DelegateCommand(logout);
            ImpressumCommand = new DelegateCommand(impressum);
            ShowMenue = new DelegateCommand(showmenue);
            Refresh = new DelegateCommand(refresh);

            // After a two-second delay, work runs on the main thread. The first instance loads
            // from the server and sets FirstRefreshDone. Later instances reuse the cached
            // GlobalVariables.Vehicles.
            Task.Run(async () =>
            {
                await Task.Delay(2000);
                Device.BeginInvokeOnMainThread(() =>
                {
                    if (!GlobalVariables.FirstRefreshDone)
                    {
                        GlobalVariables.FirstRefreshDone = true;
                        refresh();
                    }
                    else
                    {
                        if (GlobalVariables.Vehicles != null)
                            Vehicles = GlobalVariables.Vehicles;
                    }
                });
            });
        }

        void showmenue()
        {
            ShowMenueCommand?.Invoke();
        }

        async void logout()
        {
            GlobalVariables.LoggedInUser = null;
            // The stored credentials are overwritten with empty strings and saved. The absolute
            // URI then resets the navigation stack to the login page.
            Application.Current.Properties["username"] = "";
            Application.Current.Properties["password"] = "";
            await Application.Current.SavePropertiesAsync();
            _navigationService.NavigateAsync("/NavigationPage/LoginPage", null, null, true);
        }

        async void impressum()
        {
            _navigationService.NavigateAsync("ImpressumPage", null, null, true);
        }

        public async void refresh()
        {
            // Returns at once without touching IsRefreshing, so the running refresh is the one
            // that clears the indicator.
            if (refreshRunning)
                return;

            refreshRunning = true;
            ObservableCollection<Vehicle> tmpVehicleResult = null;
            // Clearing the search first means the filter is reset before the new data arrives.
            SearchText = "";
            bool error = false;


            using (var progress = _dialogs.Loading("Daten abrufen"))
            {
                await Task.Run(async () =>
                {

                    // If GetVehicles throws, error is set and the list is left unchanged. The
                    // alert is shown afterwards, while the loading dialog is still open.
                    try
                    {
                        tmpVehicleResult = await _vehicleService.GetVehicles();
                    }
                    catch (Exception)
                    {
                        error = true;
                        return;
                    }

                    // The bound collection is updated on the main thread. GlobalVariables.Vehicles
                    // is set on the background thread, possibly before this update runs.
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        // The old instance is emptied in place before it is replaced.
                        if (Vehicles != null)
                            Vehicles.Clear();

                        Vehicles = tmpVehicleResult;
                    });
                    GlobalVariables.Vehicles = tmpVehicleResult;
                });

                if (error == true)
                {
                    await _dialogService.DisplayAlertAsync("Keine Daten empfangen", "Die Verbindung zum Server konnte nicht hergestellt werden. Bitte versuchen Sie es erneut.", "OK");
                }
            }

            // Both flags are reset after the dialog closes, on success and on error.
            refreshRunning = false;
            IsRefreshing = false;
        }

        /// <summary>
        /// Reloads without a dialog or the refreshRunning guard, and ignores failures. The search
        /// is cleared after assignment, so the full new list is shown.
        /// </summary>
        public async void refreshHidden()
        {
            try
            {
                Vehicles = await _vehicleService.GetVehicles();
                GlobalVariables.Vehicles = Vehicles;
                SearchText = "";
            }
            catch (Exception)
            {
                return;
            }
        }

        public void OnNavigatedFrom(NavigationParameters parameters)
        {

        }

        public void OnNavigatedTo(NavigationParameters parameters)
        {
            // On back navigation, the cached list is restored only if this instance has none yet.
            if (parameters.GetNavigationMode() == NavigationMode.Back) {
                if (GlobalVariables.Vehicles != null && Vehicles == null)
                    Vehicles = GlobalVariables.Vehicles;
            }

        }

        public void OnNavigatingTo(NavigationParameters parameters)
        {

        }
        /// <summary>
        /// SQL-LIKE style matching. Regex metacharacters in the pattern are escaped, _ becomes any
        /// single character and % any sequence, both strings are lowercased, and the whole string
        /// must match. For example, "%ab_%" matches "xabc" but not "xab".
        /// </summary>
        public static bool Like(string toSearch, string toFind)
        {
            return new Regex(@"\A" +
 new Regex(@"\.|\$|\^|\{|\[|\(|\||\)|\*|\+|\?|\\").
   Replace(toFind.ToLower(), ch => @"\" + ch).Replace('_', '.').
   Replace("%", ".*") + @"\z", RegexOptions.Singleline).IsMatch(toSearch.ToLower());
        }
    }
}
