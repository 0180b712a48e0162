/*
 * Computes the distance between two map positions with the haversine formula.
 */
using System;
using Xamarin.Forms.Maps;

namespace IXVANIA.Services
{
    public static class GeoService
    {
        /// <summary>
        /// Great-circle distance in kilometres (haversine, earth radius 6371 km).
        /// </summary>
        public static double CalculateDistance(Position from, Position to)
        {
            double dLat = ToRadians(to.Latitude - from.Latitude);
            double dLon = ToRadians(to.Longitude - from.Longitude);
            double a = Math.Sin(dLat / 2) * Math.Sin(dLat / 2) + Math.Cos(ToRadians(from.Latitude)) * Math.Cos(ToRadians(to.Latitude)) * Math.Sin(dLon / 2) * Math.Sin(dLon / 2);
            // The atan2 term is the central angle in radians, and times 6371 it gives kilometres;
            // for example, one degree of latitude apart gives about 111.2 km.
            return 6371 * 2 * Math.Atan2(Math.Sqrt(a), Math.Sqrt(1 - a));
        }

        static double ToRadians(double degrees)
        {
            return degrees * Math.PI / 180;
        }
    }
}
