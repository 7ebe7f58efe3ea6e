/*
 * Reads and writes the settings file in the service's program-data folder with one shared
 * XmlSerializer. LoadConfig replaces Config with the file's contents, and SaveConfig writes a copy
 * of the given settings and then makes them the current Config. Errors in either are logged, not
 * thrown, so callers go on with the Config they had.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Serialization;

namespace SelviRio.Common
{
    /// <summary>
    /// Loads and saves the service's configuration file. The VMS Basic password is stored
    /// encrypted with DPAPI (machine scope): the service side (true) decrypts it on load and
    /// encrypts it on save, the tray keeps the stored text as it is.
    /// </summary>
    public class ServiceConfigurationManager
    {
        private static readonly XmlSerializer serializer = new XmlSerializer(typeof(SelviRioIntegrationServiceConfiguration));

        public SelviRioIntegrationServiceConfiguration Config { get; private set; } = new SelviRioIntegrationServiceConfiguration();

        public string ConfigPath => Path.Combine(Utils.ProgDataFolderService, "SelviRioServiceConfiguration.xml");

        /// <summary>A missing file loads the defaults and writes them.</summary>
        public void LoadConfig(bool decryptPassword = false)
        {
            try
            {
                if (!File.Exists(ConfigPath))
                {
                    // With no file, the defaults are kept and written at once; their password is
                    // empty, so nothing is encrypted.
                    Config = new SelviRioIntegrationServiceConfiguration();
                    SaveConfig(Config, decryptPassword);
                    return;
                }
                using (var reader = new StreamReader(ConfigPath))
                    Config = (SelviRioIntegrationServiceConfiguration)serializer.Deserialize(reader);
                if (decryptPassword && !string.IsNullOrEmpty(Config.VMSBasicPassword))
                    Config.VMSBasicPassword = Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(Config.VMSBasicPassword), null, DataProtectionScope.LocalMachine));
            }
            catch (Exception ex)
            {
                Logger.Log($"Could not load the configuration {ConfigPath}: {ex}");
            }
        }

        public bool SaveConfig(SelviRioIntegrationServiceConfiguration config, bool encryptPassword = false)
        {
            try
            {
                // Encryption works on a clone, so the caller's object and Config keep the plain
                // password.
                var stored = (SelviRioIntegrationServiceConfiguration)config.Clone();
                if (encryptPassword && !string.IsNullOrEmpty(stored.VMSBasicPassword))
                    stored.VMSBasicPassword = Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(stored.VMSBasicPassword), null, DataProtectionScope.LocalMachine));
                // The folder is created on first save; StreamWriter then overwrites any earlier
                // file.
                Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath));
                using (var writer = new StreamWriter(ConfigPath))
                    serializer.Serialize(writer, stored);
                Config = config;
                return true;
            }
            catch (Exception ex)
            {
                Logger.Log($"Could not save the configuration {ConfigPath}: {ex}");
                // On failure Config is left as it was.
                return false;
            }
        }
    }
}
