/*
 * Runs the login screen. It keeps the username, password and "stay logged in" flag bound to the
 * view, and enables the login button only when both fields are filled. A login first asks
 * VersionService for the version gap, then checks camera and storage permissions, then calls
 * LoginService.CheckLogin. On success it saves or clears the credentials in
 * Application.Current.Properties, subscribes to a push topic built from the user ID, sets
 * GlobalVariables.LoggedInUser and resets navigation to the main page. The QR code command passes
 * the same version and permission gate before opening the scanner page. Arriving on the page
 * restores saved values and, when both fields are filled, starts login by itself after a
 * one-second delay.
 */
using Acr.UserDialogs;
using System;
using System.Threading.Tasks;

using Prism.Commands;
using Prism.Mvvm;
using Prism.Navigation;
using Prism.Services;
using IXVANIA.Models;
using IXVANIA.Services;
using System.Net.Http;
using Newtonsoft.Json;
using Plugin.Geolocator;
using Plugin.Permissions;
using Plugin.Permissions.Abstractions;
using Xamarin.Forms;

namespace IXVANIA.ViewModels
{
    /// <summary>
    /// Prism calls OnNavigatedTo on this view model because it implements INavigationAware, and
    /// that call drives the automatic login.
    /// </summary>
    public class LoginPageViewModel : BindableBase, INavigationAware
    {
        private readonly INavigationService _navigationService;
        private readonly IPageDialogService _dialogService;
        /// <summary>
        /// Created in the constructor rather than injected; login is its only user here.
        /// </summary>
        private LoginService _loginService;

        IUserDialogs _dialogs;
        

        /// <summary>
        /// Backs IsBusy, and IsEnabled returns its inverse. In this class it is only ever set to
        /// false.
        /// </summary>
        private bool _isBusy;

        /// <summary>
        /// Counts taps of the Test command and goes back to 0 when the tenth tap toggles the
        /// system. It lives as long as the view model, so taps add up across visits to the page.
        /// </summary>
        private int testmodecounter = 0;


        /// <summary>
        /// Computed from _isEnabledB, so the IsEnabledB setter raises a change for it: green while
        /// the button is enabled, grey otherwise.
        /// </summary>
        public string ButtonColor
        {
            get { if (_isEnabledB) return "#74D557"; else return "#D8D8D8"; }
        }

        
        
        public bool StayLoggedIn {
            get { return _stayLoggedIn; }
            // SetProperty raises PropertyChanged only when the value differs; the call after it
            // notifies again on every assignment.
            set {
                SetProperty(ref _stayLoggedIn, value);
                RaisePropertyChanged(nameof(StayLoggedIn));

            }
        }

        public bool IsBusy
        {
            get { return _isBusy; }
            set
            {
                SetProperty(ref _isBusy, value);
                // IsEnabled has no backing field, so its change has to be raised by hand whenever
                // _isBusy changes.
                RaisePropertyChanged(nameof(IsEnabled));
            }
        }

        public bool IsEnabled
        {
            get { return !_isBusy; }
        }

        private bool _isEnabledB = false;
        public bool IsEnabledB
        {
            get { return _isEnabledB; }
            set
            {
                

                SetProperty(ref _isEnabledB, value);
                RaisePropertyChanged(nameof(ButtonColor));
            }
        }

        private string _username = "";
        /// <summary>
        /// Setting Username does not recompute IsEnabledB, only setting Password does. If a
        /// password is typed while the username is empty, the button stays disabled after a
        /// username is entered until the password changes again.
        /// </summary>
        public string Username
        {
            get { return _username; }
            set
            {
                SetProperty(ref _username, value);
            }
        }

        private string _password = "";
        public string Password
        {
            get { return _password; }
            set
            {
                // Uses untrimmed lengths, so a single space in either field enables the button.
                // Emptiness is checked again with Trim inside login.
                if (value.Length > 0 && _username.Length > 0) IsEnabledB = true;
                else IsEnabledB = false;
                SetProperty(ref _password, value);
            }
        }

        /// <summary>
        /// Defaults to true, so credentials are saved unless the user unchecks the box or a stored
        /// "false" is restored in OnNavigatedTo.
        /// </summary>
        private bool _stayLoggedIn = true;

        public DelegateCommand LoginCommand { get; set; }
        public DelegateCommand ImpressumCommand { get; set; }
        public DelegateCommand AGBCommand { get; set; }
        public DelegateCommand Test { get; set; }
        public DelegateCommand QRCode { get; set; }

        /// <summary>
        /// Every new instance sets GlobalVariables.FirstRefreshDone back to false.
        /// </summary>
        public LoginPageViewModel(INavigationService navigationService, IPageDialogService dialogService, IUserDialogs dialogs)
        {
            _navigationService = navigationService;
            _dialogService = dialogService;
            _loginService = new LoginService();
            _dialogs = dialogs;
            LoginCommand = new DelegateCommand(login);
            ImpressumCommand = new DelegateCommand(impressum);
            AGBCommand = new DelegateCommand(agb);
            Test = new DelegateCommand(TestMode);
            QRCode = new DelegateCommand(qrcode);

            GlobalVariables.FirstRefreshDone = false;
        }

        /// <summary>
        /// Stops repeated taps from starting a second QR flow while one is still awaiting. It is
        /// cleared on each completion path of qrcode and again in OnNavigatedTo.
        /// </summary>
        bool qrcodetapped = false;

        private async void qrcode()
        {
            if (qrcodetapped) return;
            qrcodetapped = true;
            _dialogs.ShowLoading("Prüfe auf Aktualisierung");
            // The result is a version gap. 1 or 2 offers an optional update, above 2 forces one,
            // and 0 or less goes straight to the permission check.
            var result = await VersionService.GetVersionDifference();
            _dialogs.HideLoading();
            if( result > 0 && result <= 2)
            {
                if (await _dialogService.DisplayAlertAsync("Neue Version verfügbar", "Eine neue App-Version steht für Sie bereit. Wollen Sie jetzt aktualisieren?", "Aktualisieren", "Vielleicht später"))
                {
                    await Plugin.LatestVersion.CrossLatestVersion.Current.OpenAppInStore();
                    qrcodetapped = false;
                    return;
                }
                else
                {
                    await _dialogService.DisplayAlertAsync("Achtung", "Der Funktionsumfang ist möglicherweise eingeschränkt. Führen Sie die Aktualisierung durch um alle Funktionen problemlos nutzen zu können.", "Verstanden");
                }
            }
            // After an optional update is declined, result is 1 or 2, so this test fails and the
            // else branch continues to the permission check. For example, result 2 shows the
            // prompt and the warning, then may open the scanner.
            if( result > 0 && result > 2)
            {
                await _dialogService.DisplayAlertAsync("Neue Version verfügbar", "Eine neue App-Version steht für Sie bereit. Um die App weiterhin nutzen zu können führen Sie jetzt die Aktualisierung durch", "Jetzt aktualisieren");
                await Plugin.LatestVersion.CrossLatestVersion.Current.OpenAppInStore();
                qrcodetapped = false;
            }
            else
            {
                // checkPermissions already shows its own alert on denial, so the false branch only
                // releases the tap guard.
                if (await checkPermissions())
                {
                    // Passes no parameters and the default modal choice, with animation on.
                    await _navigationService.NavigateAsync("PreQRScannerPage", null, null, true);
                    qrcodetapped = false;

                }
                else
                {
                    qrcodetapped = false;
                }
            }
            
            

        }

        private void agb()
        {
            // Hands the document address to the platform, which opens it outside the app.
            Xamarin.Forms.Device.OpenUri(new Uri("http://docs.example/assets/d_agb.pdf"));
        }

        private async void impressum()
        {
            await _navigationService.NavigateAsync("ImpressumPage", null, null, true);
        }


        /// <summary>
        /// Repeats the version gate from qrcode but has no re-entry guard. It is also the method
        /// autoLogin calls after navigation.
        /// </summary>
        private async void login()
        {

            _dialogs.ShowLoading("Prüfe auf Aktualisierung");
            var result = await VersionService.GetVersionDifference();
            _dialogs.HideLoading();
            if (result > 0 && result <= 2)
            {
                if (await _dialogService.DisplayAlertAsync("Neue Version verfügbar", "Eine neue App-Version steht für Sie bereit. Wollen Sie jetzt aktualisieren?", "Aktualisieren", "Vielleicht später"))
                {
                    await Plugin.LatestVersion.CrossLatestVersion.Current.OpenAppInStore();
                    return;
                }
                else
                {
                    await _dialogService.DisplayAlertAsync("Achtung", "Der Funktionsumfang ist möglicherweise eingeschränkt. Führen Sie die Aktualisierung durch um alle Funktionen problemlos nutzen zu können.", "Verstanden");
                }
            }
            if (result > 0 && result > 2)
            {
                await _dialogService.DisplayAlertAsync("Neue Version verfügbar", "Eine neue App-Version steht für Sie bereit. Um die App weiterhin nutzen zu können führen Sie jetzt die Aktualisierung durch", "Jetzt aktualisieren");
                // A forced update only opens the store, and no login attempt follows.
                await Plugin.LatestVersion.CrossLatestVersion.Current.OpenAppInStore();
            }
            else
            {
                if (await checkPermissions())
                {
                    // Any exception from ShowLoading is swallowed, so the login still goes ahead
                    // without a loading indicator.
                    try
                    {
                        _dialogs.ShowLoading("Einloggen");
                    }
                    catch (Exception x)
                    {

                    }





                    // Disables the button for the attempt. The unreachable-server, not-allowed and
                    // exception paths turn it back on. The rejected-credentials path clears
                    // Password, and the Password setter then keeps it off.
                    IsEnabledB = false;

                    // Writes the trimmed value back so the field shows exactly what is sent to
                    // CheckLogin.
                    Username = Username.Trim();
                    // This one account name switches GlobalVariables to the test system before
                    // CheckLogin runs, so that login goes to the test backend.
                    if (Username.ToLower() == "appreview@testaccount.example")
                    {
                        GlobalVariables.UseTestSystem();
                    }
                    // Set to 1 in the catch, so the failure alert is shown after the try block and
                    // the catch stays minimal.
                    int loginFailed = 0;
                    try
                    {
                        // Whitespace-only input counts as missing here, and the button is left
                        // disabled on this path.
                        if (Username.Trim().Length == 0 || Password.Trim().Length == 0)
                        {
                            IsBusy = false;
                            _dialogs.HideLoading();
                            await _dialogService.DisplayAlertAsync("Fehlende Daten", "Bitte geben Sie Ihren Benutzernamen und das Passwort ein", "Verstanden");
                        }
                        else
                        {
                            Login login = await _loginService.CheckLogin(Username, Password);
                            IsBusy = false;
                            // A null result from CheckLogin is the only case reported as the
                            // server being unreachable.
                            if (login == null)
                            {
                                _dialogs.HideLoading();
                                await _dialogService.DisplayAlertAsync("Fehler", "Der Server ist nicht erreichbar. Bitte versuchen Sie es später nocheinmal.", "OK");
                                IsEnabledB = true;
                            }
                            else
                            {
                                // Fills in default German text so the alerts below never show an
                                // empty title or message.
                                if (login.MessageTitle.Length == 0) login.MessageTitle = "Fehler";
                                if (login.Message.Length == 0) login.Message = "Unbekannter Fehler";

                                // No user means the credentials were rejected. The stored username
                                // and password are wiped so the next visit does not log in with
                                // them automatically.
                                if (login.User == null)
                                {
                                    Application.Current.Properties["username"] = "";
                                    Application.Current.Properties["password"] = "";
                                    await Application.Current.SavePropertiesAsync();
                                    
                                    _dialogs.HideLoading();
                                    await _dialogService.DisplayAlertAsync(login.MessageTitle, login.Message, "OK");
                                    Password = "";
                                }
                                else
                                {
                                    // Any value other than true blocks entry even though a user
                                    // came back. Stored credentials are cleared as well, but the
                                    // typed password stays.
                                    if(login.LoginAllowed != true)
                                    {
                                        Application.Current.Properties["username"] = "";
                                        Application.Current.Properties["password"] = "";
                                        await Application.Current.SavePropertiesAsync();

                                        _dialogs.HideLoading();
                                        await _dialogService.DisplayAlertAsync(login.MessageTitle, login.Message, "OK");
                                        IsEnabledB = true;
                                    }
                                    else
                                    {
                                        // Stored as the strings "true" or "false", which
                                        // OnNavigatedTo compares against "true" to restore the
                                        // flag.
                                        Application.Current.Properties["stayloggedin"] = this.StayLoggedIn ? "true" : "false";
                                        if (_stayLoggedIn)
                                        {
                                            Application.Current.Properties["username"] = Username;
                                            Application.Current.Properties["password"] = Password;
                                        }
                                        else
                                        {
                                            Application.Current.Properties["username"] = "";
                                            Application.Current.Properties["password"] = "";
                                        }
                                        Application.Current.Properties["tutorialSkip"] = "YES";


                                        // Unsubscribes and then subscribes to the topic made of
                                        // the user ID plus a fixed suffix, so the device ends up
                                        // registered for that user's topic.
                                        Plugin.FirebasePushNotification.CrossFirebasePushNotification.Current.Unsubscribe(login.User.ID + "IXVANIA");
                                        Plugin.FirebasePushNotification.CrossFirebasePushNotification.Current.Subscribe(login.User.ID + "IXVANIA");
                                        await Application.Current.SavePropertiesAsync();

                                        // Set before navigating so the main page can read the
                                        // logged-in user.
                                        GlobalVariables.LoggedInUser = login.User;
                                        _dialogs.HideLoading();

                                        // The leading slash makes the navigation absolute, which
                                        // replaces the stack so the login page is no longer on the
                                        // back stack.
                                        await _navigationService.NavigateAsync("/MainMasterDetailPage", null, null, true);
                                    }
                                    
                                }
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        loginFailed = 1;

                    }
                    // Covers any exception thrown from the empty check through the navigation,
                    // with one generic alert.
                    if (loginFailed == 1)
                    {
                        IsBusy = false;
                        _dialogs.HideLoading();
                        await _dialogService.DisplayAlertAsync("Login nicht möglich", "Login zurzeit nicht möglich", "OK");
                        IsEnabledB = true;
                    }


                    
                }
                
            }
            

        }
        public void OnNavigatedFrom(NavigationParameters parameters)
        {
            
        }

        /// <summary>
        /// Runs on each arrival at the page. It releases the QR guard and restores the saved
        /// fields; "as string" gives null if a stored value is not a string.
        /// </summary>
        public void OnNavigatedTo(NavigationParameters parameters)
        {
            qrcodetapped = false;

            if (App.Current.Properties.ContainsKey("username"))
                Username = App.Current.Properties["username"] as string;

            if (App.Current.Properties.ContainsKey("password"))
                Password = App.Current.Properties["password"] as string;

            if (App.Current.Properties.ContainsKey("stayloggedin"))
                StayLoggedIn = App.Current.Properties["stayloggedin"] as string == "true" ? true : false;

            
            // Both fields are non-empty only when credentials were saved with StayLoggedIn on, or
            // were already in the view model. In that case login starts automatically.
            if (Username.Trim().Length > 0 && Password.Trim().Length > 0)
            {
                try
                {
                    IsEnabledB = false;
                }
                catch(Exception a)
                {

                }
                
                

                // Not awaited. After one second the test-version notice is awaited on the main
                // thread, then login is queued there, so the notice appears first.
                Task.Run(async () => 
                {
                    await Task.Delay(1000);
                    await Xamarin.Forms.Device.InvokeOnMainThreadAsync(showTestVersionNotice);
                    Xamarin.Forms.Device.BeginInvokeOnMainThread(autoLogin);
                });
            }
            else
            {
                // Without saved credentials only the test-version notice is shown, after the same
                // one-second delay, and it is not awaited.
                Task.Run(async () => {

                    await Task.Delay(1000);
                    Xamarin.Forms.Device.BeginInvokeOnMainThread(()=> {
                        if (GlobalVariables.TESTVERSION)
                        {
                            _dialogService.DisplayAlertAsync("Achtung", "Diese App-Version verbindet sich nur mit der Testumgebung und ist für interne Tests gedacht.", "Verstanden");
                        }
                    });

                });
            }

            
        }

        /// <summary>
        /// Every tenth tap toggles between the test and production systems and tells the user which
        /// one is now active.
        /// </summary>
        public async void TestMode()
        {
            testmodecounter = testmodecounter + 1;
            if (testmodecounter >= 10)
            {
                testmodecounter = 0;
                if (GlobalVariables.USETEST)
                {
                    GlobalVariables.UseProductionSystem();
                    await _dialogService.DisplayAlertAsync("Achtung", "TestModus wurde deaktiviert.", "Verstanden");
                }
                else
                {
                    GlobalVariables.UseTestSystem();
                    await _dialogService.DisplayAlertAsync("Achtung", "TestModus wurde aktiviert. Bis zum beenden der App wird der TestServer genutzt.", "Verstanden");
                }

            }
            
        }


        /// <summary>
        /// Location is requested at most once per app run, tracked by a flag in GlobalVariables,
        /// and its outcome does not affect the result. Camera and storage are each checked and, if
        /// not granted, requested. The request result replaces the status only when the returned
        /// dictionary contains that permission.
        /// </summary>
        private async Task<bool> checkPermissions()
        {
            
            if (await CrossPermissions.Current.CheckPermissionStatusAsync(Permission.Location) != PermissionStatus.Granted)
            {
                if (!GlobalVariables.LocationPermissionAsked)
                {
                    GlobalVariables.LocationPermissionAsked = true;
                    

                    await CrossPermissions.Current.RequestPermissionsAsync(new[] { Permission.Location });
                }
            }

            var CameraStatus = await CrossPermissions.Current.CheckPermissionStatusAsync(Permission.Camera);
            if (CameraStatus != PermissionStatus.Granted)
            {
                var results = await CrossPermissions.Current.RequestPermissionsAsync(new[] { Permission.Camera });
                if (results.ContainsKey(Permission.Camera))
                    CameraStatus = results[Permission.Camera];
            }

            var StorageStatus = await CrossPermissions.Current.CheckPermissionStatusAsync(Permission.Storage);
            if (StorageStatus != PermissionStatus.Granted)
            {
                var results = await CrossPermissions.Current.RequestPermissionsAsync(new[] { Permission.Storage });
                if (results.ContainsKey(Permission.Storage))
                    StorageStatus = results[Permission.Storage];
            }

            

            
            

            // Returns false if either camera or storage is not granted, after telling the user
            // that both are needed.
            if (StorageStatus != PermissionStatus.Granted || CameraStatus != PermissionStatus.Granted)
            {
                
                
                await _dialogService.DisplayAlertAsync("Fehlende Berechtigung", "Um die Applikations-Funktionen zu nutzen muss der Zugriff auf die Kamera und den Speicher erlaubt werden", "Verstanden");
                
                
                
                return false;
            }
            
            
            return true;


        }

        public void OnNavigatingTo(NavigationParameters parameters)
        {

        }

        /// <summary>
        /// Awaited before autoLogin so the notice comes before any login dialogs. The else branch
        /// in OnNavigatedTo repeats the same check inline.
        /// </summary>
        private async Task showTestVersionNotice()
        {
            if (GlobalVariables.TESTVERSION)
            {
                await _dialogService.DisplayAlertAsync("Achtung", "Diese App-Version verbindet sich nur mit der Testumgebung und ist für interne Tests gedacht.", "Verstanden");
            }
        }
        /// <summary>
        /// Wraps login as a plain Action for BeginInvokeOnMainThread. login is async void, so
        /// nothing waits for it to finish.
        /// </summary>
        private void autoLogin()
        {
            login();
        }
    }
}
