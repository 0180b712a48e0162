/*
 * Code-behind of the menu page; it only loads its XAML layout.
 */
using Xamarin.Forms;

namespace IXVANIA.Views
{
	public partial class MenuePage : ContentPage
	{
		public MenuePage()
		{
			InitializeComponent();
		}
	}
}
