/*
 * Code-behind of the page before scanning; it only loads its XAML.
 */
using Xamarin.Forms;

namespace IXVANIA.Views
{
	public partial class PreQRScannerPage : ContentPage
	{
		public PreQRScannerPage()
		{
			InitializeComponent();
		}
	}
}
