/*
 * Application-scoped, read-only settings behind one synchronized instance, Default;
 * show_event_in_tray reads True unless the application's configuration sets another value.
 */
using System.Configuration;

namespace gclient.Properties
{
    internal sealed class Settings : ApplicationSettingsBase
    {
        private static Settings defaultInstance = (Settings)Synchronized(new Settings());

        public static Settings Default
        {
            get { return defaultInstance; }
        }

        [ApplicationScopedSetting]
        [DefaultSettingValue("True")]
        public bool show_event_in_tray
        {
            get { return (bool)this["show_event_in_tray"]; }
        }
    }
}
