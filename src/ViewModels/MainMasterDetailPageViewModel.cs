/*
 * Binds the master-detail shell page; it implements Prism's navigation callbacks with empty bodies
 * and holds no state, so navigation events change nothing.
 */
using Prism.Navigation;
using Prism.Mvvm;

namespace IXVANIA.ViewModels
{
	public class MainMasterDetailPageViewModel : BindableBase, INavigationAware, INavigatedAware, INavigatingAware
	{
		
		public MainMasterDetailPageViewModel()
		{

		}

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
