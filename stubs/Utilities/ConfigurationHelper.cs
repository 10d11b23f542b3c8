// Stand-in for the product's configuration helper (utilities assembly): reads app.config's
// appSettings.
using System;
using System.ComponentModel;
using System.Configuration;

namespace VALNEVIK.Huxley.Utilities.Context
{
    public interface IConfigurationHelper
    {
        /// <summary>The "OAuthFeatureSwitch" app setting; off when absent.</summary>
        bool GetOAuthFeatureSwitch();

        /// <summary>The raw app setting, or null when absent.</summary>
        string GetAppSetting(string key);
    }

    public class ConfigurationHelper : IConfigurationHelper
    {
        public static readonly ConfigurationHelper Instance = new ConfigurationHelper();

        public bool GetOAuthFeatureSwitch()
        {
            return Extensions.ConfigurationHelperExtensions.GetAppSetting(this, "OAuthFeatureSwitch", false);
        }

        public string GetAppSetting(string key)
        {
            return ConfigurationManager.AppSettings[key];
        }
    }
}

namespace VALNEVIK.Huxley.Utilities.Extensions
{
    using VALNEVIK.Huxley.Utilities.Context;

    public static class ConfigurationHelperExtensions
    {
        /// <summary>The app setting converted to T, or the default when it is absent or blank.</summary>
        public static T GetAppSetting<T>(this IConfigurationHelper configurationHelper, string key, T defaultValue)
        {
            var value = configurationHelper.GetAppSetting(key);
            if (string.IsNullOrWhiteSpace(value))
            {
                return defaultValue;
            }

            return (T)TypeDescriptor.GetConverter(typeof(T)).ConvertFromInvariantString(value.Trim());
        }
    }
}
