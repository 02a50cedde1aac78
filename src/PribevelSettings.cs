using Microsoft.Win32;
using System;

namespace Pribevel.PribevelPlugin
{
    /// <summary>
    /// It's the Windows registry which has been chosen to hold the plugin settings.  This is chosen for consistency because most
    /// other workbench plugins and components use registry values to persist settings. (Registry complexity hidden in CaPS
    /// system and the workbench methods I.e. CaPS and Workbench are additional ways to store and retrieve settings.)
    /// </summary>
    public static class AppSettingsRegistry
    {
        private const string RegPath = @"Software\PribevelPlugin";

        /// <summary>
        /// Convenience method to read a registry value as string for this settings class.  The settings class is the only
        /// class that should need to use the settings information.
        /// </summary>
        /// <param name="objectName">The information being read I.e. the registry key we want the string value of.</param>
        /// <returns>String value for the registry key name passed in</returns>
        public static string ReadRegistryValue(string objectName)
        {
            string result = string.Empty;
            try
            {
                // Values live under HKEY_CURRENT_USER, so each Windows user has separate settings.
                using (RegistryKey RK = Registry.CurrentUser.OpenSubKey(RegPath))
                {
                    if (RK != null)
                    {
                        object value = RK.GetValue(objectName);
                        if (value != null)
                        {
                            // A value stored as a non-string type yields null here, not an empty
                            // string.
                            result = value as string;
                        }
                    }
                    else
                    {
                        // If the RegistryKey doesn't exist, create it.
                        using (Registry.CurrentUser.CreateSubKey(RegPath))
                        { }
                    }
                }
            }
            catch
            {
            } // an empty string is ok if this fails.
            return result;
        }

        /// <summary>
        /// Convenience method to save a registry value for this settings class.  As only the settings class should need to
        /// know how to save to these registry values, we keep the logic contained here.
        /// </summary>
        /// <param name="objectName">The information being saved I.e. the registry value.</param>
        /// <param name="value">The information being saved.</param>
        public static bool SaveRegistryValue(string objectName, string value)
        {
            bool result = false;
            try
            {
                // OpenSubKey is opened writable; if the key is absent it is created, so the first
                // save succeeds without setup.
                using (RegistryKey RK = Registry.CurrentUser.OpenSubKey(RegPath, true))
                {
                    if (RK != null)
                    {
                        RK.SetValue(objectName, value);
                        result = true;
                    }
                    else
                    {
                        using (RegistryKey RK2 = Registry.CurrentUser.CreateSubKey(RegPath, true))
                        {
                            RK2.SetValue(objectName, value);
                            result = true;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Console.Write(e);
            } // we don't want to fail the plugin so if a setting doesn't save we just continue without that setting.
            // False means the value was not written; callers in this file ignore it.
            return result;
        }
    }

    public class AppSettings
    {
        // Default Values
        public string Workspace { get; set; } = string.Empty;
        public string Dataset { get; set; } = string.Empty;
        public string DataSeriesType { get; set; } = string.Empty;
        public string ImageryType { get; set; } = string.Empty;

        public AppSettings()
        {
            // Construction reads the registry at once, so every new instance reflects the current
            // stored values.
            Load();
        }

        public void Load()
        {
            Workspace = AppSettingsRegistry.ReadRegistryValue("Workspace");
            Dataset = AppSettingsRegistry.ReadRegistryValue("Dataset");
            DataSeriesType = AppSettingsRegistry.ReadRegistryValue("DataSeriesType");
            ImageryType = AppSettingsRegistry.ReadRegistryValue("ImageryType");
        }

        public void Save()
        {
            // A null property here makes SetValue throw, which is caught and reported as a failed
            // save.
            AppSettingsRegistry.SaveRegistryValue("Workspace", Workspace);
            AppSettingsRegistry.SaveRegistryValue("Dataset", Dataset);
            AppSettingsRegistry.SaveRegistryValue("DataSeriesType", DataSeriesType);
            AppSettingsRegistry.SaveRegistryValue("ImageryType", ImageryType);
        }
    }
}
