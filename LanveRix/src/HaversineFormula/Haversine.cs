using System;

namespace HaversineFormula
{
    public static class Haversine
    {
        /// <summary>
        /// Returns a number which represents the distance in km / miles between two points
        /// </summary>
        /// <param name="pos1">Origin point</param>
        /// <param name="pos2">Destination point</param>
        /// <param name="type">Distance type: kilometers/miles</param>
        public static double Distance(Position pos1, Position pos2, DistanceType type)
        {
            // Earth radius in miles or kilometres. Any type other than Miles gives kilometres.
            double R = (type == DistanceType.Miles) ? 3960 : 6371;

            double dLat = toRadian(pos2.Latitude - pos1.Latitude);

            double dLon = toRadian(pos2.Longitude - pos1.Longitude);

            double a = Math.Sin(dLat / 2) * Math.Sin(dLat / 2) +

              Math.Cos(toRadian(pos1.Latitude)) * Math.Cos(toRadian(pos2.Latitude)) *

              Math.Sin(dLon / 2) * Math.Sin(dLon / 2);

            // Rounding can push sqrt(a) just above 1 for points on opposite sides of the globe.
            // Clamping keeps Asin from returning NaN.
            double c = 2 * Math.Asin(Math.Min(1, Math.Sqrt(a)));

            double d = R * c;

            return d;
        }

        private static double toRadian(double val)
        {
            return (Math.PI / 180) * val;
        }
    }
}
