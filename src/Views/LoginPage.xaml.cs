/*
 * Code-behind of the login page; it only loads the XAML layout.
 */
using Xamarin.Forms;

namespace IXVANIA.Views
{
	public partial class LoginPage : ContentPage
	{
		public LoginPage()
		{
			InitializeComponent();
		}
	}
}
