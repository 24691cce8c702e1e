using System.Reflection;

namespace EvnoVia.Engine.Helpers
{
    internal static class AppVersionHelper
    {
        /// <summary>
        /// Version of the SDK assembly, sent with login and purchase.
        /// </summary>
        internal static string GetFullData()
        {
            return typeof(AppVersionHelper).GetTypeInfo().Assembly.GetName().Version.ToString();
        }
    }
}
