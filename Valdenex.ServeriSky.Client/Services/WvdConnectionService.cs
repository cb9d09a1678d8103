/*
 * Runs the Remote Desktop client (msrdc.exe) against an .rdp connection file chosen by the user's
 * update level: release, pilot or a per-customer private pilot. Initialize downloads the release
 * and pilot files and, when a customer number is set, asks a remote endpoint for a private pilot
 * and downloads its file. This must happen before Connect for the downloaded content to be used;
 * otherwise built-in templates are written. Connect writes the chosen file into a per-user profile
 * folder, starts the client and counts launches within a two-minute window. It also creates an
 * error detector whose callback, Reconnect, kills the client and connects again.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Valdenex.Common.HttpClient.Entites;
using Valdenex.Common.HttpClient.Interface;
using Newtonsoft.Json;
using Valdenex.ServeriSky.Client.Configuration;
using Valdenex.ServeriSky.Client.Properties;

namespace Valdenex.ServeriSky.Client.Services
{
    public class WvdConnectionService
    {
        private readonly IApiHttpClient m_HttpClient;
        private readonly string m_ProfilePath;
        private string m_DownloadedPilotRdpFile;
        private string m_DownloadedPrivatePilotRdpFile;
        private string m_DownloadedRdpFile;
        /// <summary>
        /// It holds the start time of the current two-minute launch window and the number of
        /// Connect calls within it. It is null before the first launch and after the limit is hit.
        /// </summary>
        private Tuple<DateTime, LaunchStats> m_LastConnection;
        private MsrdcErrorDetectorService m_MsrdcErrorDetectorService;
        private string m_PrivatePilotFileName;

        public WvdConnectionService()
        {
            // The HTTP client retries up to 3 times with a 20-second timeout. Its circuit breaker
            // is set to 10 failing calls and 30 seconds.
            var httpClientPolicy = new ApiHttpClientPolicy
            {
                CircuitBreakerMaxFailingCalls = 10,
                CircuitBreakerMaxTimeoutSeconds = 30,
                EnableCircuitBreaker = true,
                MaxRetries = 3,
                TimeoutInSeconds = 20
            };
            m_HttpClient = ClientFactory.Factory.GetClient(new Uri(Settings.Default.ConfigUri), httpClientPolicy);
            m_ProfilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"Valdenex AS\Server i SKY Launcher");
            // CreateDirectory also creates missing parent folders, so the company subfolder needs
            // no separate step.
            if (!Directory.Exists(m_ProfilePath))
            {
                Directory.CreateDirectory(m_ProfilePath);
            }
        }

        public async Task Initialize()
        {
            // GetRdpFile returns null on failure. ExportShortcut then falls back to the built-in
            // templates for these two levels.
            m_DownloadedRdpFile = await GetRdpFile("wvd/b9a9b295-2c18-4ec2-362d-08d8fd6f2c4b.rdp", App.CancellationTokenSource.Token);
            m_DownloadedPilotRdpFile = await GetRdpFile("wvd/2953abdd-364d-4d43-362e-08d8fd6f2c4b.rdp", App.CancellationTokenSource.Token);
            var userSettings = UserConfigService.ReadConfiguration();
            // A missing or non-positive customer number skips the private pilot lookup. The
            // private pilot fields then stay null.
            if (userSettings.CustomerNumber == null || userSettings.CustomerNumber <= 0)
            {
                return;
            }
            var privatePilot = await GetPilotVersion(userSettings.CustomerNumber.ToString(), App.CancellationTokenSource.Token);
            if (privatePilot == null)
            {
                return;
            }

            var parts = new Uri(privatePilot.Url).Segments;
            m_PrivatePilotFileName = parts[parts.Length - 1];
            // The file name is set before this download. Whenever the private pilot content is
            // non-null, ResolveRdpFileName therefore also has a name to use.
            m_DownloadedPrivatePilotRdpFile = await GetRdpFile(privatePilot.Url, App.CancellationTokenSource.Token);
            UserConfigService.ActivatePrivatePilot(privatePilot.Type);
            TelemetryService.Client.TrackMetric("PrivatePilot", 1, new System.Collections.Generic.Dictionary<string, string>{ {"Type", privatePilot.Type}, {"CustomerNumber", privatePilot.CustomerNumber}, {"User", userSettings.UserName} });
        }

        /// <summary>
        /// Any level other than Pilot and PrivatePilot maps to the release file name.
        /// </summary>
        private string ResolveRdpFileName(int updateLevel, string path)
        {
            if (updateLevel == (int)UpdateLevel.Pilot)
            {
                return Path.Combine(path, "2953abdd-364d-4d43-362e-08d8fd6f2c4b.rdp");
            }
            if (updateLevel == (int) UpdateLevel.PrivatePilot)
            {
                return Path.Combine(path, m_PrivatePilotFileName );
            }
            return Path.Combine(path, "b9a9b295-2c18-4ec2-362d-08d8fd6f2c4b.rdp");
        }

        public string ExportShortcut(string path, int updateLevel, bool overWrite = false)
        {
            // Without this session's private pilot file the release connection is used, as for a
            // level that is never stored.
            if (updateLevel == (int) UpdateLevel.PrivatePilot && m_DownloadedPrivatePilotRdpFile == null)
            {
                updateLevel = (int) UpdateLevel.AvailableRelease;
            }
            // After the downgrade above, a PrivatePilot level reaching this point always has both
            // a file name and content.
            var shortcutName = ResolveRdpFileName(updateLevel, path);
            try
            {
                if (updateLevel == (int) UpdateLevel.PrivatePilot && m_DownloadedPrivatePilotRdpFile != null)
                {
                    // Private pilot content is written on every call, whatever overWrite is. It
                    // has no template fallback.
                    File.WriteAllText(shortcutName, m_DownloadedPrivatePilotRdpFile);
                }
                if (updateLevel == (int)UpdateLevel.Pilot)
                {
                    // An existing file is kept only when overWrite is false and nothing was
                    // downloaded. Otherwise the downloaded content is written, or the template
                    // when the download failed.
                    if (overWrite || !File.Exists(shortcutName) || m_DownloadedPilotRdpFile != null)
                    {
                        File.WriteAllText(shortcutName, m_DownloadedPilotRdpFile ?? Resources.WvdArmPilotConnectionTemplate);
                    }
                }
                if (updateLevel == (int)UpdateLevel.AvailableRelease)
                {
                    if (overWrite || !File.Exists(shortcutName) || m_DownloadedRdpFile != null)
                    {
                        File.WriteAllText(shortcutName, m_DownloadedRdpFile ?? Resources.WvdArmConnectionTemplate);
                    }
                }
                // Levels other than Pilot, PrivatePilot and AvailableRelease write nothing, but
                // the release file path is still returned.
                return shortcutName;
            }
            catch (IOException ex)
            {
                // The exception is rethrown after the message, so Connect also stops and no client
                // is started.
                TelemetryService.Client.TrackException(ex);
                MessageBox.Show($"Får ikke tilgang til filen {shortcutName}.\r\nVennligst prøv på nytt om noen sekunder.\r\nDetaljer: {ex.Message}", "Feil", MessageBoxButton.OK, MessageBoxImage.Hand);
                throw;
            }
        }
        public static void ResetUser()
        {
            var userSettings = UserConfigService.ReadConfiguration();
            // The reset applies only when the configuration's SIS version is 2; otherwise nothing
            // happens.
            if (userSettings.GetSisVersion() != 2)
            {
                return;
            }
            // ProgramW6432 points to the 64-bit Program Files folder even from a 32-bit process.
            // The special folder is used when the variable is missing.
            var remoteDesktop =
                Path.Combine(Environment.GetEnvironmentVariable("ProgramW6432") ?? Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), @"Remote Desktop\msrdcw.exe");
            if (!File.Exists(remoteDesktop))
            {
                MessageBox.Show($"Programmet 'Remote Desktop' mangler. Vennligst installer Valdenex Plenario på nytt. Forventet plassering er {remoteDesktop}.", "Feil", MessageBoxButton.OK, MessageBoxImage.Hand);
                return;
            }
            try
            {
                // The client is started without waiting for it to finish.
                Process.Start(new ProcessStartInfo(remoteDesktop, "/reset /f"));
            }
            catch (Exception exc)
            {
                Console.WriteLine(exc);
                throw;
            }
        }

        /// <summary>
        /// This is the error detector's callback. It runs on a pool thread, and failures only go to
        /// telemetry.
        /// </summary>
        private void Reconnect()
        {
            Task.Run(() =>
            {
                try
                {
                    KillMsrdc();
                    // retry: true keeps Connect from replacing the detector, so a reconnect never
                    // creates a detector of its own.
                    Connect(retry: true);
                }
                catch (Exception exc)
                {
                    TelemetryService.Client.TrackException(exc);
                }
            });
        }

        public void Connect(bool retry = false)
        {
            var remoteDesktop =
                Path.Combine(Environment.GetEnvironmentVariable("ProgramW6432") ?? Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), @"Remote Desktop\msrdc.exe");
            if (!File.Exists(remoteDesktop))
            {
                MessageBox.Show($"Programmet 'Remote Desktop' mangler. Vennligst installer Valdenex Plenario på nytt. Forventet plassering er {remoteDesktop}.", "Feil", MessageBoxButton.OK, MessageBoxImage.Hand);
                return;
            }
            // A new window starts on the first launch, or when the current window began more than
            // two minutes ago.
            if (m_LastConnection == null || m_LastConnection.Item1.AddMinutes(2) < DateTime.Now)
            {
                m_LastConnection = new Tuple<DateTime, LaunchStats>(DateTime.Now, new LaunchStats());
            }
            m_LastConnection.Item2.Count++;
            // For example, calls at 0:00, 0:30 and 1:00 count 1, 2 and 3. A fourth call at 1:30
            // makes 4, which kills the client, shows the notice and clears the window. The launch
            // below still goes ahead.
            if (m_LastConnection.Item2.Count > 3)
            {
                KillMsrdc();
                MessageBox.Show(
                    "Vi ser du har prøvd å starte Valdenex Plenario flere ganger i løpet av de siste 2 minuttene.\r\nDersom du har problemer å logge på bør du sjekke at brukernavnet og passordet ditt er korrekt.\r\nOm problemet ikke løser seg kan du prøve å starte datamaskinen din på nytt.",
                    "Informasjon", MessageBoxButton.OK, MessageBoxImage.Information);
                m_LastConnection = null;
            }
            var userSettings = UserConfigService.ReadConfiguration();
            ProcessStartInfo startInfo;
            if (!string.IsNullOrWhiteSpace(userSettings.UserName))
            {
                // Quotes are removed because the name is placed inside a quoted /u: argument with
                // a fixed domain suffix.
                var userName = userSettings.UserName.Replace("\"", string.Empty);
                // The file is always rewritten (overWrite: true), so each launch uses the latest
                // downloaded content or a template.
                var loginArgs =
                    $@"""{ExportShortcut(m_ProfilePath, userSettings.UpdateLevel, overWrite: true)}"" /l:0 ""/u:{userName}@plenario.example""";
                startInfo = new ProcessStartInfo(remoteDesktop, loginArgs) { UseShellExecute = false };
            }
            else
            {
                var loginArgs =
                    $@"""{ExportShortcut(m_ProfilePath, userSettings.UpdateLevel, overWrite: true)}"" /l:0";
                startInfo = new ProcessStartInfo(remoteDesktop, loginArgs) { UseShellExecute = false };
            }
            var process = Process.Start(startInfo);
            if (process != null)
            {
                // Waits at most one second; the client is expected to keep running.
                process.WaitForExit(1000);
                if (!retry)
                {
                    // Any earlier detector is disposed before its replacement. This leaves at most
                    // one detector alive and calling Reconnect.
                    m_MsrdcErrorDetectorService?.Dispose();
                    m_MsrdcErrorDetectorService = new MsrdcErrorDetectorService(Reconnect);
                    m_MsrdcErrorDetectorService.Start();
                }
            }
            // Pilot is reported as "Pilot" and PrivatePilot as "PrivatPilot". Every other level is
            // reported as "RTM".
            TelemetryService.Client.TrackEvent("connect-to-sis", new System.Collections.Generic.Dictionary<string, string>() { { "UpdateLevel", userSettings.UpdateLevel == (int)UpdateLevel.Pilot ? "Pilot" : (userSettings.UpdateLevel == (int)UpdateLevel.PrivatePilot ? "PrivatPilot" : "RTM" ) } });
        }

        public void KillMsrdc()
        {
            try
            {
                // Only the first msrdc process found is killed. When none runs, the detector is
                // left in place.
                var proc = Process.GetProcessesByName(@"msrdc").FirstOrDefault();
                if (proc == null)
                {
                    return;
                }
                proc.Kill();
                proc.WaitForExit(5000);
                // The detector is dropped together with the client it watched.
                m_MsrdcErrorDetectorService?.Dispose();
                m_MsrdcErrorDetectorService = null;
            }
            catch
            {
                // Ignore
            }
        }


        private async Task<string> GetRdpFile(string file, CancellationToken cancellationToken)
        {
            try
            {
                // ConfigureAwait(false) lets the continuations run off the UI thread, since the
                // caller does not need the captured context.
                var response = await m_HttpClient.GetAsync(file, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
                return await response.Content.ReadAsStringAsync().ConfigureAwait(continueOnCapturedContext: false);
            }
            catch (Exception ex)
            {
                TelemetryService.Client.TrackException(ex);
                // null marks a failed download for Initialize and ExportShortcut; the exception is
                // already in telemetry.
                return null;
            }
        }


        private async Task<PrivatePilotInformation> GetPilotVersion(string customerNumber, CancellationToken cancellationToken)
        {
            try
            {
                // The request body is the JSON of a PrivatePilotInformation holding only the
                // customer number. Newtonsoft writes the unset Type and Url as null by default.
                return await m_HttpClient.PostAsync<PrivatePilotInformation>("https://prod-131.westeurope.logic.azure.com:443/workflows/WORKFLOW_ID_PLACEHOLDER/triggers/manual/paths/invoke?api-version=2016-10-01&sp=%2Ftriggers%2Fmanual%2Frun&sv=1.0&sig=SIGNATURE_PLACEHOLDER", () => new StringContent(JsonConvert.SerializeObject(new PrivatePilotInformation
                {
                    CustomerNumber = customerNumber
                }), Encoding.UTF8, "application/json")
                , cancellationToken);
            }
            catch (Exception ex)
            {
                TelemetryService.Client.TrackException(ex);
                // A null result makes Initialize skip the private pilot.
                return null;
            }
        }
    }

    /// <summary>
    /// Serves both as the request body (CustomerNumber only) and as the reply. Type is stored
    /// through ActivatePrivatePilot, and the last segment of Url becomes the local file name.
    /// </summary>
    public class PrivatePilotInformation
    {
        public string CustomerNumber { get; set; }
        public string Type { get; set; }
        public string Url { get; set; }
    }

    /// <summary>
    /// Its count is mutated in place through m_LastConnection, so the tuple itself is replaced only
    /// when a new window starts.
    /// </summary>
    public class LaunchStats
    {
        public int Count { get; set; }
    }
}
