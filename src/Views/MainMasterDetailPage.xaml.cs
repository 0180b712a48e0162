using System;
using IXVANIA.ViewModels;
using Xamarin.Forms;

namespace IXVANIA.Views
{
	public partial class MainMasterDetailPage : MasterDetailPage
	{
		public MainMasterDetailPage()
		{
			InitializeComponent();
			// The job list opens the menu and the menu closes itself through this page.
			Overview.ShowMenueCommand = new Func<int>(() => { IsPresented = true; return 1; });
			((MenuePageViewModel)Menue.BindingContext).HideMenueCommand = new Func<int>(() => { IsPresented = false; return 1; });
		}
	}
}
