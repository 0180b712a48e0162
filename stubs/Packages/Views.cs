// Stand-ins for Xamarin.Forms.Maps, ZXing.Net.Mobile.Forms' scanner view and a signature pad view
// (none served). They are plain views; the phone (stubs/Phone) shows them and hands them its input.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using Xamarin.Forms;

namespace Xamarin.Forms.Maps
{
    public struct Position
    {
        public Position(double latitude, double longitude)
        {
            Latitude = latitude;
            Longitude = longitude;
        }

        public double Latitude { get; }
        public double Longitude { get; }
    }

    public struct Distance
    {
        public double Meters { get; private set; }

        public static Distance FromMiles(double miles) => new Distance { Meters = miles * 1609.344 };
    }

    public class MapSpan
    {
        public Position Center { get; private set; }
        public Distance Radius { get; private set; }

        public static MapSpan FromCenterAndRadius(Position center, Distance radius) => new MapSpan { Center = center, Radius = radius };
    }

    public enum PinType { Place }

    public class Pin
    {
        public PinType Type { get; set; }
        public string Label { get; set; }
        public Position Position { get; set; }
        public string Address { get; set; }
    }

    /// <summary>Keeps its pins and the region it was moved to.</summary>
    public class Map : View
    {
        public IList<Pin> Pins { get; } = new List<Pin>();

        public MapSpan VisibleRegion { get; private set; }

        public void MoveToRegion(MapSpan span) => VisibleRegion = span;
    }

    /// <summary>Looks an address up by its postal code in the table shipped beside it (postalcodes.csv).</summary>
    public class Geocoder
    {
        static readonly Dictionary<string, Position> Table = Load();

        static Dictionary<string, Position> Load()
        {
            using (var reader = new StreamReader(typeof(Geocoder).Assembly.GetManifestResourceStream("Packages.postalcodes.csv")))
                return reader.ReadToEnd().Split('\n').Select(l => l.Trim().Split(',')).Where(p => p.Length == 3)
                    .ToDictionary(p => p[0], p => new Position(double.Parse(p[1], CultureInfo.InvariantCulture), double.Parse(p[2], CultureInfo.InvariantCulture)));
        }

        public Task<IEnumerable<Position>> GetPositionsForAddressAsync(string address)
        {
            var words = address.Split(' ');
            // Only words of the address that exactly match a postal code in the embedded table
            // count, and at most the first match comes back, or none. Xamarin.Forms.Maps' real
            // Geocoder asks the platform's geocoding service instead.
            return Task.FromResult(words.Where(Table.ContainsKey).Select(w => Table[w]).Take(1));
        }
    }
}

namespace ZXing.Net.Mobile.Forms
{
    /// <summary>Sets Result and runs ScanResultCommand when the phone shows it a code while it scans and analyses.</summary>
    public class ZXingScannerView : View
    {
        public static readonly BindableProperty IsScanningProperty = BindableProperty.Create(nameof(IsScanning), typeof(bool), typeof(ZXingScannerView), false);
        public static readonly BindableProperty IsAnalyzingProperty = BindableProperty.Create(nameof(IsAnalyzing), typeof(bool), typeof(ZXingScannerView), true);
        public static readonly BindableProperty ResultProperty = BindableProperty.Create(nameof(Result), typeof(ZXing.Result), typeof(ZXingScannerView), null, BindingMode.OneWayToSource);
        public static readonly BindableProperty ScanResultCommandProperty = BindableProperty.Create(nameof(ScanResultCommand), typeof(ICommand), typeof(ZXingScannerView));

        public bool IsScanning { get => (bool)GetValue(IsScanningProperty); set => SetValue(IsScanningProperty, value); }
        public bool IsAnalyzing { get => (bool)GetValue(IsAnalyzingProperty); set => SetValue(IsAnalyzingProperty, value); }
        public ZXing.Result Result { get => (ZXing.Result)GetValue(ResultProperty); set => SetValue(ResultProperty, value); }
        public ICommand ScanResultCommand { get => (ICommand)GetValue(ScanResultCommandProperty); set => SetValue(ScanResultCommandProperty, value); }

        public void RaiseScanResult(string text)
        {
            if (!IsScanning || !IsAnalyzing) return;
            Result = new ZXing.Result(text, null, null, ZXing.BarcodeFormat.QR_CODE);
            ScanResultCommand?.Execute(Result);
        }
    }
}

namespace SignaturePad.Forms
{
    public enum SignatureImageFormat { Png }

    /// <summary>Blank until the phone hands it the image file of a drawn signature.</summary>
    public class SignaturePadView : ContentView
    {
        public string SignatureFile { get; set; }

        public bool IsBlank => SignatureFile == null;

        /// <summary>
        /// The format is ignored and the chosen file's bytes come back unchanged, while the real
        /// SignaturePad view renders the drawn strokes into an image of that format.
        /// </summary>
        public Task<Stream> GetImageStreamAsync(SignatureImageFormat format) => Task.FromResult<Stream>(File.OpenRead(SignatureFile));
    }
}
