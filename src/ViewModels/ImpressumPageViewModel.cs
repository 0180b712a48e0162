/*
 * Backs a page whose only bound command, Back, returns to the previous page through the injected
 * Prism navigation service.
 */
using Prism.Commands;
using Prism.Mvvm;
using Prism.Navigation;
using IXVANIA.Models;
using Xamarin.Forms;

namespace IXVANIA.ViewModels
{
    public class ImpressumPageViewModel : BindableBase
    {
        private readonly INavigationService _navigationService;

        public DelegateCommand Back { get; set; }

        public ImpressumPageViewModel(INavigationService navigationService)
        {
            _navigationService = navigationService;
            Back = new DelegateCommand(back);
        }

        private void back()
        {
            // The navigation task is not awaited, so the command returns at once.
            _navigationService.GoBackAsync();
        }
    }
}
