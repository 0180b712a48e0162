/*
 * Code-behind of the QR scanner page; it only loads its XAML.
 */
using Xamarin.Forms;

namespace IXVANIA.Views
{
	public partial class QRScannerPage : ContentPage
	{
		public QRScannerPage()
		{
			InitializeComponent();
		}
	}
}
