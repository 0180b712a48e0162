using System;
using IXVANIA.Models;
using IXVANIA.ViewModels;
using Xamarin.Forms;
using Xamarin.Forms.Maps;

namespace IXVANIA.Views
{
	public partial class VehicleDetailPage : ContentPage
	{
        Geocoder geoCoder;

        public VehicleDetailPage()
		{
			InitializeComponent();
            geoCoder = new Geocoder();
            initMap();
        }

        protected override bool OnBackButtonPressed()
        {
            ((VehicleDetailPageViewModel)this.BindingContext).back();
            // Returning true stops the default back navigation; the view model's back() handles
            // it.
            return true;
        }

        /// <summary>
        /// Runs from the constructor as async void, so the pin may appear after the page is shown;
        /// a geocoder failure is caught here and leaves the pin at 0,0.
        /// </summary>
        private async void initMap()
        {
            double dLongitude = 0;
            double dLatitude = 0;
            string address = GlobalVariables.SelectedVehicle.City + " " + GlobalVariables.SelectedVehicle.Postalcode + " " + GlobalVariables.SelectedVehicle.Street + " " + GlobalVariables.SelectedVehicle.Country;
            // Coordinates of exactly 0,0 count as "none stored", so the address is geocoded
            // instead.
            if (GlobalVariables.SelectedVehicle.Latitude == 0 && GlobalVariables.SelectedVehicle.Longitude == 0) {
                // Umlauts and ß are spelled out in ASCII before lookup; only the first result is
                // used.
                try
                {
                    foreach (var position in await geoCoder.GetPositionsForAddressAsync(address.Replace("ß", "ss").Replace("ä", "ae").Replace("ö", "oe").Replace("ü", "ue")))
                    {
                        dLongitude = position.Longitude;
                        dLatitude = position.Latitude;
                        break;
                    }
                }
                catch (Exception)
                {
                    //Service nicht erreichbar
                }
            } else {
                dLongitude = GlobalVariables.SelectedVehicle.Longitude;
                dLatitude = GlobalVariables.SelectedVehicle.Latitude;
            }
            // If geocoding fails or returns no results, the pin and map fall back to 0,0.
            this.NavigationMap.Pins.Add(
                    new Pin
                    {
                        Type = PinType.Place,
                        Label = GlobalVariables.SelectedVehicle.Make+" "+GlobalVariables.SelectedVehicle.Model,
                        Position = new Position(dLatitude, dLongitude),
                        Address = address
                    }
                );

            this.NavigationMap.MoveToRegion(MapSpan.FromCenterAndRadius(new Position(dLatitude, dLongitude), Distance.FromMiles(0.2)));
		}
	}
}
