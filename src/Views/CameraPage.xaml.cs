/*
 * Code-behind of the camera page; it only loads the XAML layout.
 */
using Xamarin.Forms;

namespace IXVANIA.Views
{
	public partial class CameraPage : ContentPage
	{
		public CameraPage()
		{
			InitializeComponent();
		}
	}
}
