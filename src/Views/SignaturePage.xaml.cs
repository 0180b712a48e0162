using System;
using System.IO;
using System.Threading.Tasks;
using IXVANIA.ViewModels;
using SignaturePad.Forms;
using Xamarin.Forms;

namespace IXVANIA.Views
{
	public partial class SignaturePage : ContentPage
	{
		public SignaturePage()
		{
			InitializeComponent();
			// The view model reads the pad through this: null while it is blank, else the image's bytes.
			((SignaturePageViewModel)BindingContext).SignatureFromStream = new Func<Task<byte[]>>(async () =>
			{
				if (Pad.IsBlank)
					return null;
				using (var image = await Pad.GetImageStreamAsync(SignatureImageFormat.Png))
				using (var memory = new MemoryStream())
				{
					await image.CopyToAsync(memory);
					return memory.ToArray();
				}
			});
		}
	}
}
