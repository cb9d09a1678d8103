using System.Configuration;

namespace Valdenex.ServeriSky.Client.Properties
{
    /// <summary>
    /// The program's settings, read from the applicationSettings of its .exe.config.
    /// </summary>
    internal sealed class Settings : ApplicationSettingsBase
    {
        public static Settings Default { get; } = (Settings)Synchronized(new Settings());

        /// <summary>
        /// Base address of the configuration server that serves the wvd/*.rdp files.
        /// </summary>
        [ApplicationScopedSetting]
        [DefaultSettingValue("https://config.plenario.example/")]
        public string ConfigUri => (string)this[nameof(ConfigUri)];

        /// <summary>
        /// Application Insights connection string; {KEY} is replaced by the instrumentation key.
        /// </summary>
        [ApplicationScopedSetting]
        [DefaultSettingValue("InstrumentationKey={KEY};IngestionEndpoint=https://telemetry.plenario.example/")]
        public string AiConnectionString => (string)this[nameof(AiConnectionString)];
    }
}
