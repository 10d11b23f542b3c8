// Stand-in for AR.Common.Configuration's cloud client settings: the app.config section
// "cloudClient".
using System.Configuration;

namespace AR.Common.Configuration
{
    public class CloudClientConfigurationSection : ConfigurationSection
    {
        /// <summary>The "cloudClient" section, or null when app.config has none.</summary>
        public static CloudClientConfigurationSection Configuration
        {
            get { return (CloudClientConfigurationSection)ConfigurationManager.GetSection("cloudClient"); }
        }

        [ConfigurationProperty("valnevikIdentityProviderUrl")]
        public string ValnevikIdentityProviderUrl
        {
            get { return (string)this["valnevikIdentityProviderUrl"]; }
        }
    }
}
