/*
 * Reads the ListName app setting through three different configuration readers; each method
 * returns the setting's value, or null when the key is absent.
 */
using System.Configuration;
using System.Web.Configuration;

namespace Fixture.SharePoint
{
    public class AppSettingsUsers
    {
        public string ReadFromConfigurationSettings()
        {
            return ConfigurationSettings.AppSettings["ListName"];
        }

        public string ReadFromWebConfigurationManager()
        {
            return WebConfigurationManager.AppSettings["ListName"];
        }

        // ConfigurationManager is the recommended reader: not reported.
        public string ReadFromConfigurationManager()
        {
            return ConfigurationManager.AppSettings["ListName"];
        }
    }
}
