using System;
using System.IO;
using Valdenex.ServeriSky.Client.Properties;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Valdenex.ServeriSky.Client.Tests
{
    /// <summary>
    /// Points the user profile at a temporary folder (Mono takes LocalApplicationData from
    /// XDG_DATA_HOME) and telemetry at a closed port on this machine, before the program first
    /// reads the user config or sends telemetry. Mono's settings provider does not read the test
    /// assembly's .config, so the setting is given in memory.
    /// </summary>
    public static class TestEnvironment
    {
        static TestEnvironment()
        {
            var dataHome = Path.Combine(Path.GetTempPath(), "serverisky-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dataHome);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", dataHome);
            var profileFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"Valdenex AS\Server i SKY Launcher");
            Directory.CreateDirectory(profileFolder);
            ConfigFile = Path.Combine(profileFolder, "config.json");
            Settings.Default["AiConnectionString"] = "InstrumentationKey={KEY};IngestionEndpoint=http://127.0.0.1:9/";
        }

        public static string ConfigFile { get; }

        /// <summary>
        /// Starts a test with the stored user config given as JSON, or with none.
        /// </summary>
        public static void Store(string json)
        {
            File.Delete(ConfigFile);
            if (json != null)
            {
                File.WriteAllText(ConfigFile, json);
            }
        }
    }
}
