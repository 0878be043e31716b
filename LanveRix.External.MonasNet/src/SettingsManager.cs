using System;
using System.IO;
using System.Xml.Serialization;
using Microsoft.Win32;

namespace LanveRix.External.MonasNet
{
    /// <summary>
    /// Loads and saves the provider's ManagerConfig in MonasNetSettings.xml beside the assembly.
    /// </summary>
    public class SettingsManager
    {
        private const string FileName = "MonasNetSettings.xml";
        private const string MonasRegistryKey = @"SOFTWARE\Monas\Navigation";

        public ManagerConfig Settings;

        public SettingsManager()
        {
            Settings = new ManagerConfig();
        }

        private static string FilePath
        {
            get { return Path.Combine(Path.GetDirectoryName(typeof(SettingsManager).Assembly.Location), FileName); }
        }

        public bool LoadSettings()
        {
            try
            {
                using (FileStream stream = File.OpenRead(FilePath))
                {
                    Settings = (ManagerConfig)new XmlSerializer(typeof(ManagerConfig)).Deserialize(stream);
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Takes the SQL settings that a Monas installation keeps in the registry; false when it
        /// keeps none.
        /// </summary>
        public bool LoadSettingsFromMonasRegistry()
        {
            try
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(MonasRegistryKey))
                {
                    if (key == null || key.GetValue("SQLServer") == null)
                        return false;
                    ManagerConfig config = new ManagerConfig();
                    config.SQLServer = Convert.ToString(key.GetValue("SQLServer"));
                    config.SQLUserName = Convert.ToString(key.GetValue("SQLUserName", ""));
                    config.SQLPassword = Convert.ToString(key.GetValue("SQLPassword", ""));
                    config.Language = Convert.ToString(key.GetValue("Language", ""));
                    config.ServerPort = Convert.ToUInt16(key.GetValue("ServerPort", 0));
                    Settings = config;
                    return true;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        public void ClearSettings()
        {
            Settings = new ManagerConfig();
        }

        public void SaveSettings()
        {
            using (FileStream stream = File.Create(FilePath))
            {
                new XmlSerializer(typeof(ManagerConfig)).Serialize(stream, Settings);
            }
        }
    }
}
