using System;
using System.IO;
using Valdenex.ServeriSky.Client.Services;
using Newtonsoft.Json;

namespace Valdenex.ServeriSky.Client.Configuration {
    /// <summary>
    /// Class to read and modify user settings for update level
    /// User can choose whether to get production version of Server i SKY
    /// or choose an experimental version to be able to help the developers
    /// </summary>
    public static class UserConfigService {
        /// <summary>
        /// Runs once per process, so the folder is created before any read or write touches the
        /// config file.
        /// </summary>
        static UserConfigService() {
            string appDataFolder = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                @"Valdenex AS\Server i SKY Launcher");
            if (!Directory.Exists(appDataFolder)) {
                Directory.CreateDirectory(appDataFolder);
            }
            m_ConfigFile = Path.Combine(appDataFolder, "config.json");
        }

        private const int UPDATE_LEVEL_RELEASE = (int)UpdateLevel.AvailableRelease;
        private const int UPDATE_LEVEL_PRIVATE_PILOT = (int)UpdateLevel.PrivatePilot;
        private const int SIS_VERSION_PRODUCTION = 2;

        /// <summary>
        /// Location of ultimate private user settings
        /// </summary>
        private static readonly string m_ConfigFile;

        private static bool m_IsPrivatePilot;
        private static string m_PilotType;

        public static UserConfig ReadConfiguration() {
            UserConfig userConfig;
            try {
                // A file holding only "null" deserializes to null, so callers can still get a null
                // config here.
                if (File.Exists(m_ConfigFile)) {
                    userConfig = JsonConvert.DeserializeObject<UserConfig>(File.ReadAllText(m_ConfigFile));

                    // Pilot mode overrides whatever level the file holds, but only in memory.
                    if (m_IsPrivatePilot && userConfig != null) {
                        userConfig.UpdateLevel = UPDATE_LEVEL_PRIVATE_PILOT;
                    }
                }
                else {
                    userConfig = new UserConfig {
                        UpdateLevel = m_IsPrivatePilot ? UPDATE_LEVEL_PRIVATE_PILOT : UPDATE_LEVEL_RELEASE,
                        AutoStart = false,
                        SisVersion = SIS_VERSION_PRODUCTION
                    };
                }
            }
            catch {
                userConfig = CreateDefaultConfig();
            }

            return userConfig;
        }

        private static UserConfig CreateDefaultConfig() {
            return new UserConfig {
                UpdateLevel = m_IsPrivatePilot ? UPDATE_LEVEL_PRIVATE_PILOT : UPDATE_LEVEL_RELEASE,
                AutoStart = false,
                SisVersion = SIS_VERSION_PRODUCTION
            };
        }

        /// <summary>
        /// Write users private update locations etc.
        /// </summary>
        /// <param name="config">User specified user config</param>
        public static void WriteConfiguration(UserConfig config) {
            try {
                // never persist the private pilot update level
                if (config.UpdateLevel == UPDATE_LEVEL_PRIVATE_PILOT) {
                    config.UpdateLevel = UPDATE_LEVEL_RELEASE;
                }

                File.WriteAllText(m_ConfigFile, JsonConvert.SerializeObject(config));
            }
            catch (IOException ex) {
                TelemetryService.Client.TrackException(ex);
            }
        } // WriteConfiguration

        /// <summary>
        /// Affects only configs read after this call; configs already handed out keep their level.
        /// </summary>
        public static void ActivatePrivatePilot(string pilotType) {
            m_PilotType = pilotType;
            m_IsPrivatePilot = true;
        }

        public static void DeactivatePrivatePilot() {
            m_IsPrivatePilot = false;
            m_PilotType = null;
        }

        public static string GetPilotType() {
            return m_PilotType;
        }
    } // class UserConfigService
}
