/*
 * Code-behind of the tutorial page; it only loads the XAML layout.
 */
using Xamarin.Forms;

namespace IXVANIA.Views
{
	public partial class Tutorial : ContentPage
	{
		public Tutorial()
		{
			InitializeComponent();
		}
	}
}
