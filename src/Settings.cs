using cleaner.Helpers;

namespace WinMemoryCleaner
{
    /// <summary>
    /// User preferences, kept in the registry through RegistryManager.
    /// </summary>
    public static class Settings
    {
        public static bool AlwaysOnTop
        {
            get => RegistryManager.GetString("always_on_top", "0") == "1";
            set => RegistryManager.Set("always_on_top", value ? "1" : "0");
        }

        public static bool SystemAlertToastsEnabled
        {
            get => RegistryManager.GetString("system_alert_toasts", "1") == "1";
            set => RegistryManager.Set("system_alert_toasts", value ? "1" : "0");
        }

        /// <summary>Whether the floating widget is shown; it is unless the user turned it off.</summary>
        public static bool WidgetVisible
        {
            get => RegistryManager.GetString("widget_visible", "1") == "1";
            set => RegistryManager.Set("widget_visible", value ? "1" : "0");
        }

        /// <summary>The widget's opacity, from 0.2 to 1.</summary>
        public static double WidgetOpacity
        {
            get => Math.Clamp(RegistryManager.GetInt("widget_opacity", 100), 20, 100) / 100.0;
            set => RegistryManager.Set("widget_opacity", ((int)Math.Round(Math.Clamp(value, 0.2, 1.0) * 100)).ToString());
        }
    }
}
