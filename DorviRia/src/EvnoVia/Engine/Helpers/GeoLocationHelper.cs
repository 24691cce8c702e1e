namespace EvnoVia.Engine.Helpers
{
    internal static class GeoLocationHelper
    {
        /// <summary>
        /// Position sent with a purchase. A netstandard library on a desktop has no location source
        /// to ask, so it stays at 0,0.
        /// </summary>
        internal static (double Lattitude, double Longitude) location;

        internal static (double Lattitude, double Longitude) GetLocation()
        {
            return location;
        }
    }
}
