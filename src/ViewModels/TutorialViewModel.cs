/*
 * Backs the tutorial screen with a single command that leaves for the login page via an absolute
 * route, replacing the navigation stack.
 */
using System;
using Prism.Commands;
using Prism.Mvvm;
using Prism.Navigation;

namespace IXVANIA.ViewModels
{
	public class TutorialViewModel : BindableBase
	{
		private INavigationService _navigationService;

		public DelegateCommand ToLogin { get; set; }

		public TutorialViewModel(INavigationService navigationService)
		{
			_navigationService = navigationService;

			ToLogin = new DelegateCommand(tologin);
		}

		private async void tologin()
		{
			await _navigationService.NavigateAsync("/LoginPage");
		}
	}
}
