/*
 * Code-behind of the imprint page; it only loads its XAML.
 */
using Xamarin.Forms;

namespace IXVANIA.Views
{
	public partial class ImpressumPage : ContentPage
	{
		public ImpressumPage()
		{
			InitializeComponent();
		}
	}
}
