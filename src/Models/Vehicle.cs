/*
 * Plain data for one vehicle order with its address, coordinates, statuses and images; only
 * IsAbholungVisible computes anything, and it reads ProtocolConfirmed.
 */
using System.Collections.ObjectModel;

namespace IXVANIA.Models
{
    public class Vehicle
    {
        public string OrderNr { get; set; }
        public string Title { get; set; }
        public string Make { get; set; }
        public string Model { get; set; }
        public string Street { get; set; }
        public string Postalcode { get; set; }
        public string City { get; set; }
        public string Country { get; set; }
        public double Latitude { get; set; }
        public double Longitude { get; set; }
        public int Distance { get; set; }
        public int ReklamationStatus { get; set; }
        /// <summary>
        /// Only the value 1 counts as confirmed; any other value, 0 included, keeps
        /// IsAbholungVisible true.
        /// </summary>
        public int ProtocolConfirmed { get; set; }
        /// <summary>
        /// Bound views can follow images that are added or removed; the property is null until it
        /// is assigned.
        /// </summary>
        public ObservableCollection<VehicleImage> Images { get; set; }

        /// <summary>
        /// The pickup can still be confirmed while the protocol is not confirmed.
        /// </summary>
        public bool IsAbholungVisible { get { return ProtocolConfirmed != 1; } }
    }
}
