/*
 * Loads vehicles from the web service and orders them by a computed Distance key. GetVehicles
 * fetches the quick list and tries once to read the device position. It then geocodes each open
 * vehicle's address and turns status and distance into one sort key, with fixed negative or
 * maximal keys for special statuses. The two GetVehicle overloads fetch a single vehicle by path
 * and retry only when the request itself throws. All requests go through the shared client from
 * GlobalVariables, so its BaseAddress and credentials decide the server and the user.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Plugin.Geolocator;
using IXVANIA.Models;
using Xamarin.Forms.Maps;

namespace IXVANIA.Services
{
    public class VehicleService
    {

        
        Geocoder geoCoder;
        /// <summary>
        /// One serializer, reused by every GetVehicles call, reads the response stream.
        /// </summary>
        private readonly JsonSerializer _serializer;


        public VehicleService()
        {
            geoCoder = new Geocoder();
            _serializer = new JsonSerializer();
        }

        public async Task<ObservableCollection<Vehicle>> GetVehicles()
        {
            GC.Collect();
            ObservableCollection<Vehicle> vehicles = null;
            var locator = CrossGeolocator.Current;
            Plugin.Geolocator.Abstractions.Position currentLocation = null;
            try
            {
                // The limit is two seconds. On a timeout or any failure, currentLocation stays
                // null and every open vehicle then gets Distance -1.
                currentLocation = await locator.GetPositionAsync(TimeSpan.FromSeconds(2));
            }
            catch (Exception)
            {
                //Location not available
            }

            // This is a relative path, resolved against the client's BaseAddress.
            string url = Uri.EscapeUriString("Vehicle/quick/1");
            try
            {
                var httpClient = GlobalVariables.GetHttpClient();
                // The body is read fully and then deserialized straight from the stream. The
                // status code is not checked here, so any exception from the request or from
                // parsing makes the method return null.
                using(var message = await httpClient.GetAsync(url,HttpCompletionOption.ResponseContentRead))
                using(Stream stream = await message.Content.ReadAsStreamAsync())
                using(StreamReader reader = new StreamReader(stream))
                using(JsonTextReader jsonTextReader = new JsonTextReader(reader))
                    vehicles = _serializer.Deserialize<ObservableCollection<Vehicle>>(jsonTextReader);
                if(vehicles != null)
                {
                    foreach(var vehicle in vehicles)
                    {
                        // A confirmed vehicle, or one with status 100 or above, gets
                        // Int32.MaxValue, which sorts it last.
                        if(vehicle.ProtocolConfirmed == 1 || vehicle.ReklamationStatus >= 100)
                        {
                            vehicle.Distance = Int32.MaxValue;
                            continue;
                        }

                        // Status 10 and 50 get -1 and status 20 gets -2, so after sorting status
                        // 20 comes first, then 10 and 50. These vehicles skip geocoding.
                        if(vehicle.ReklamationStatus == 10 || vehicle.ReklamationStatus == 50)
                        {
                            vehicle.Distance = -1;
                            continue;
                        }
                        else if(vehicle.ReklamationStatus == 20)
                        {
                            vehicle.Distance = -2;
                            continue;
                        }

                        var positionVehicle = new Position();
                        bool located = false;

                        try
                        {
                            // The parts are joined as city, postal code, street and country with
                            // single spaces; a null part becomes empty text.
                            string address = vehicle.City + " " + vehicle.Postalcode + " " + vehicle.Street + " " + vehicle.Country;
                            // ß and umlauts are replaced by two-letter spellings before the
                            // address goes to the geocoder.
                            var positions = await geoCoder.GetPositionsForAddressAsync(address.Replace("ß", "ss").Replace("ä", "ae").Replace("ö", "oe").Replace("ü", "ue"));
                            // Only the first result is used. With no result, the job keeps its
                            // coordinates and counts as not located.
                            foreach(var position in positions)
                            {
                                positionVehicle = position;
                                located = true;
                                break;
                            }
                            if (located)
                            {
                                vehicle.Longitude = positionVehicle.Longitude;
                                vehicle.Latitude = positionVehicle.Latitude;
                            }
                        }
                        catch(Exception ex)
                        {
                            //Service nicht erreichbar
                        }
                        
                        // Without a device position, or when this job's address was not located,
                        // the job gets -1, tying with status 10 and 50 jobs.
                        if (currentLocation == null || !located)
                        {
                            vehicle.Distance = -1;
                        }
                        else
                        {
                            //Distance between vehicle address and current Location
                            var start = new Position(currentLocation.Latitude, currentLocation.Longitude);
                            // This is the distance between the geocoded address and the device;
                            // the cast drops any fraction.
                            int distance = (int)GeoService.CalculateDistance(positionVehicle, start);

                            //Add 30 for every full 100
                            distance += (int)(distance / 100d) * 30;

                            // Example: 250 gives 250 + 2 * 30 = 310, while 99 stays 99 because no
                            // full 100 is reached.
                            vehicle.Distance = distance;
                        }
                    }
                }
                else
                {
                    // A null result from deserialization, such as a JSON null body, also gives
                    // null.
                    return null;
                }
            }
            catch (Exception)
            {
               return null;
            }

            //return sorted
            if (vehicles.Count  > 0)
                return new ObservableCollection<Vehicle>(vehicles.OrderBy(i => i.Distance));

            // Only an empty list reaches this line. A non-empty list was already returned as a new
            // collection sorted ascending by Distance, and OrderBy keeps server order among equal
            // keys.
            return vehicles;
        }

        /// <summary>
        /// The path is Vehicle/external id/vehicle id/address id. Only thrown exceptions count as
        /// failed attempts, up to ten. Any response ends the loop, even one with an error status,
        /// and only a success status is parsed. Null comes back after ten failures or a non-success
        /// response.
        /// </summary>
        public async Task<Vehicle> GetVehicle(string idvehicleextern, decimal idvehicle, decimal idaddress)
        {
            Vehicle vehicle = null;
            string url = Uri.EscapeUriString("Vehicle/" + idvehicleextern + "/" + idvehicle + "/" + idaddress);

            int countTry = 0;
            HttpResponseMessage httpResponse = null;
            while(countTry < 10)
            {
                try
                {
                    httpResponse = await GlobalVariables.GetHttpClient().GetAsync(url);
                    break;
                }
                catch(Exception)
                {
                    countTry++;
                }
            }

            if (httpResponse != null && httpResponse.IsSuccessStatusCode)
            {
                string returnString = await httpResponse.Content.ReadAsStringAsync();
                vehicle = JsonConvert.DeserializeObject<Vehicle>(returnString);
            }
            return vehicle;
        }

        /// <summary>
        /// Uses the same retry and parsing as the three-key overload, with only the external id in
        /// the path.
        /// </summary>
        public async Task<Vehicle> GetVehicle(string idvehicleextern)
        {
            Vehicle vehicle = null;
            string url = Uri.EscapeUriString("Vehicle/" + idvehicleextern);
               
            int countTry = 0;
            HttpResponseMessage httpResponse = null;
            while (countTry < 10)
            {
                try
                {
                    httpResponse = await GlobalVariables.GetHttpClient().GetAsync(url);
                    break;
                }
                catch (Exception)
                {
                    countTry++;
                }
            }

            if (httpResponse != null && httpResponse.IsSuccessStatusCode)
            {
                string returnString = await httpResponse.Content.ReadAsStringAsync();
                vehicle = JsonConvert.DeserializeObject<Vehicle>(returnString);
            }
            return vehicle;
        }
    }
}
