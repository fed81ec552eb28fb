using System.Configuration;
using System.Diagnostics;

namespace FTM.Shared
{
    /// <summary>
    /// The program's settings: the OAuth client id and secret come from the application section of
    /// the program's .config file; SGglDt is the user's own and holds SafeRegDataStore's tokens.
    /// </summary>
    public sealed class Settings : ApplicationSettingsBase
    {
        public static Settings Default { get; } = (Settings)Synchronized(new Settings());

        [ApplicationScopedSetting]
        [DefaultSettingValue("")]
        public string SGglClId
        {
            get { return (string)this["SGglClId"]; }
        }

        [ApplicationScopedSetting]
        [DefaultSettingValue("")]
        public string SGglClS
        {
            get { return (string)this["SGglClS"]; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string SGglDt
        {
            get { return (string)this["SGglDt"]; }
            set { this["SGglDt"] = value; }
        }
    }

    public static class Utils
    {
        /// <summary>
        /// Opens the address in the desktop's default browser.
        /// </summary>
        public static void OpenUrlInBrowser(string url)
        {
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
    }
}
