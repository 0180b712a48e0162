/*
 * View model for the page shown before the scanner. It offers a Back command and a ToQRScanner
 * command that opens QRScannerPage, guarded so that repeated taps start only one navigation at a
 * time.
 */
using Prism.Mvvm;
using Prism.Navigation;
using Xamarin.Forms;
using Prism.Services;
using Acr.UserDialogs;
using Prism.Commands;

namespace IXVANIA.ViewModels
{
    public class PreQRScannerPageViewModel : BindableBase, INavigationAware, INavigatedAware, INavigatingAware
    {
        private readonly INavigationService _navigationService;
        private readonly IPageDialogService _dialogService;
        private IUserDialogs _dialogs;
        public DelegateCommand ToQRScanner { get; set; }

        /// <summary>
        /// True while a navigation to the scanner is pending. toqrscanner checks and sets it before
        /// awaiting and clears it once the navigation task completes, so taps during that wait
        /// return at once.
        /// </summary>
        private bool qrcodetapped = false;

        public PreQRScannerPageViewModel(INavigationService navigationService, IPageDialogService dialogService, IUserDialogs dialogs)
        {
            _navigationService = navigationService;
            _dialogService = dialogService;
            _dialogs = dialogs;
            this.ToQRScanner = new DelegateCommand(toqrscanner);

        }

        /// <summary>
        /// A new Command is built on every read of this property.
        /// </summary>
        public Command Back => new Command(() =>
        {
            _navigationService.GoBackAsync();
        });

        private async void toqrscanner()
        {
            if (qrcodetapped)
                return;

            qrcodetapped = true;
            await _navigationService.NavigateAsync("QRScannerPage");

            qrcodetapped = false;
        }

        public void OnNavigatingTo(NavigationParameters parameters)
        {
        }
        public void OnNavigatedFrom(NavigationParameters parameters)
        {
        }
        public void OnNavigatedTo(NavigationParameters parameters)
        {
        }
    }
}
