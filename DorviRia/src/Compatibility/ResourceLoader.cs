/*
 * Looks up a localized string by key. The Russian or English resource set is picked from the
 * locale held by the CylaRioLogic singleton, and the key itself is returned if the lookup throws.
 */
using DorviRia;
using System;
using System.Resources;
using System.Text;

namespace Compatibility
{
    public class ResourceLoader
    {
        System.Resources.ResourceManager RM;
        public ResourceLoader()
        {
            RM = new System.Resources.ResourceManager("resources", System.Reflection.Assembly.GetExecutingAssembly());
        }
        public String GetString(String w)
        {
            try
            {
                // Any locale other than ru reads from the English set.
                if (DorviRia.CylaRioLogic.Instance.locale == DorviRia.Engine.Enums.Language.ru)
                {
                    return DorviRia.strings.ru_RU.Resources.ResourceManager.GetString(w);
                }
                else
                {
                    return DorviRia.strings.en_US.Resources.ResourceManager.GetString(w);
                }
            }
                catch (Exception)
            {
                return w;
            }
        }
    }
}
