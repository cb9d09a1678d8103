using System;

namespace Valdenex.ServeriSky.Client.Configuration
{
    public class Config
    {
        /// <summary>
        /// The location updates are fetched from.
        /// </summary>
        public string UpdateLocation { get; set; }

        /// <summary>
        /// The location of an installer for the Integration Agent
        /// </summary>
        public string IntegrationAgentInstallerUri { get; set; }

        /// <summary>
        /// Automatically download and install updates with no user interaction
        /// </summary>
        public bool AutoUpdate { get; set; }
    }

    /// <summary>
    /// Update settings for launcher config.json
    /// Customer can choose to always pick up production sis version
    /// Or they can pick up experimental / pilot to help the developers
    /// </summary>
    public class UserConfig
    {
        /// <summary>
        /// Only 0 and 2 are given meaning in UserConfigService, and 2 is never written to disk.
        /// </summary>
        public int UpdateLevel { get; set; }

        public bool AutoStart { get; set; }
        public int? CustomerNumber { get; set; }

        public int? SisVersion { get; set; }

        public string UserName { get; set; }

        public string LauncherUpdateGrp { get; set; }

        public DateTime? NextCheckCustomerNumber { get; set; }

        /// <summary>
        /// Falls back to 1 when SisVersion is null, so a config file without the field reads as
        /// version 1, not 2 as new configs get.
        /// </summary>
        public int GetSisVersion() {
            return SisVersion.GetValueOrDefault(SIS_VERSION_CURRENT);
        }

        private const int SIS_VERSION_CURRENT = 1;
    }
}
