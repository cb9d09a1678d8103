/*
 * Reads the client's configuration from an optional config.json next to the application, using
 * Newtonsoft.Json, and builds a telemetry connection string by filling the {KEY} token of an
 * application setting.
 */
using System;
using System.IO;
using Newtonsoft.Json;

namespace Valdenex.ServeriSky.Client.Configuration
{
    public static class ClientConfig
    {
        public static Config GetConfiguration()
        {
            var configPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "config.json");
            if (!File.Exists(configPath))
            {
                // Callers get null, not an empty Config, when the file is absent, and must check
                // for it.
                return null;
            }
            return JsonConvert.DeserializeObject<Config>(File.ReadAllText(configPath));
        }

        public static string GetAppiConnectionString()
        {
            return Valdenex.ServeriSky.Client.Properties.Settings.Default.AiConnectionString.Replace("{KEY}", "INSTRUMENTATION_KEY_PLACEHOLDER");
        }
    }
}
