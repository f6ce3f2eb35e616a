/*
 * Supplies the application's UDP host and port settings through one shared instance. Each getter
 * reads its value by name from the base settings store and casts it, so the name string must match
 * the property. The attribute default applies when the config file gives no value.
 */
using System.Configuration;

namespace WB2FSupportTool.Properties
{
    /// <summary>
    /// Application settings read from WB2FSupportTool.exe.config (App.config).
    /// </summary>
    internal sealed class Settings : ApplicationSettingsBase
    {
        /// <summary>
        /// Synchronized wraps the instance so that access from several threads is serialized, and
        /// Default always returns this same object.
        /// </summary>
        private static Settings defaultInstance = (Settings)Synchronized(new Settings());

        public static Settings Default
        {
            get { return defaultInstance; }
        }

        [ApplicationScopedSetting]
        [DefaultSettingValue("127.0.0.1")]
        public string UDPRemoteHost
        {
            get { return (string)this["UDPRemoteHost"]; }
        }

        [ApplicationScopedSetting]
        [DefaultSettingValue("9005")]
        public int UDPRemotePort
        {
            get { return (int)this["UDPRemotePort"]; }
        }

        [ApplicationScopedSetting]
        [DefaultSettingValue("9006")]
        public int UDPLocalPort
        {
            get { return (int)this["UDPLocalPort"]; }
        }
    }
}
