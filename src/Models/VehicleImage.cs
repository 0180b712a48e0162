/*
 * Raw image bytes, with an ImageSource that reads them through a new MemoryStream each time.
 */
using System.IO;
using Xamarin.Forms;

namespace IXVANIA.Models
{
    public class VehicleImage
    {
        public byte[] Data { get; set; }

        public ImageSource Source { get { return ImageSource.FromStream(() => { return new MemoryStream(Data); }); } }
    }
}
