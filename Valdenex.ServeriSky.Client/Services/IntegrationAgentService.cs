/*
 * Installs, finds and starts a local agent process. A static constructor reads the agent's install
 * folder from the machine registry once into shared static state, and IsInstalled and
 * GetExecutable build on that path. Install downloads the installer to the temp folder and runs it
 * to completion. It then rereads the install path, so the new folder is seen, and calls Launch.
 * Launch starts the agent executable only when no process of that name runs in the current Windows
 * session. Install and Launch report failures in a message box instead of throwing.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Win32;
using Valdenex.ServeriSky.Client.Configuration;

namespace Valdenex.ServeriSky.Client.Services
{
    public class IntegrationAgentService
    {
        protected internal const string AGENT_EXECUTABLE = "Valdenex.Integrations.Agent.Console";
        /// <summary>
        /// Null or empty when no registry key or value was found. It is shared by all instances and
        /// rewritten by every ReadInstallPath call.
        /// </summary>
        private static string m_InstallPath;

        static IntegrationAgentService()
        {
            // Runs once, before the first use of the type, so IsInstalled works without a prior
            // Install.
            ReadInstallPath();
        }

        public async Task Install()
        {
            try
            {
                var msiFile = await DownloadInstaller();
                // The installer runs on a pool thread that blocks until it exits. Process.Start
                // can return null, in which case nothing is waited for.
                await Task.Run(() =>
                {
                    var proc = Process.Start(msiFile);
                    proc?.WaitForExit();
                });
                // Without this reread, GetExecutable would still use the path read before
                // installation, which is empty on a first install.
                ReadInstallPath();
                await Launch();
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Installasjon av integrasjonsagenten feilet.\r\nHusk at du må være lokal administrator for å installere agenten.\r\n\r\nDetaljer:\r\n{ex.Message}", "Feil", MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }

        public Task Launch()
        {
            return Task.Run(() =>
            {
                try
                {
                    // Processes of the same name in other users' sessions are ignored. A second
                    // user on the same machine therefore still gets their own agent.
                    if (Process.GetProcessesByName(AGENT_EXECUTABLE).Where(x => x.SessionId == Process.GetCurrentProcess().SessionId).Any())
                    {
                        return;
                    }
                    // With no install path, Path.Combine in GetExecutable throws, and the error
                    // reaches the message box below.
                    Process.Start(new ProcessStartInfo(GetExecutable())
                    {
                        WindowStyle = ProcessWindowStyle.Minimized
                    });
                }
                catch (Exception ex)
                {
                    MessageBox.Show($"Start av integrasjonsagenten feilet.\r\n\r\nDetaljer:\r\n{ex.Message}", "Feil", MessageBoxButton.OK, MessageBoxImage.Hand);
                }
            });
        }

        public bool IsRunning()
        {
            return Process.GetProcessesByName(AGENT_EXECUTABLE).Where(x => x.SessionId == Process.GetCurrentProcess().SessionId).Any();
        }

        public bool IsInstalled()
        {
            // The whitespace check runs first, so GetExecutable is never called with a null path
            // here.
            return !string.IsNullOrWhiteSpace(m_InstallPath) && File.Exists(GetExecutable());
        }

        private static string GetExecutable()
        {
            return Path.Combine(m_InstallPath, $"{AGENT_EXECUTABLE}.exe");
        }

        private static void ReadInstallPath()
        {
            try
            {
                using (var key = Registry.LocalMachine.OpenSubKey(@"Software\Valdenex AS\Valdenex Plenario Integration Agent", false))
                {
                    // The as-cast yields null when the value exists but is not a string.
                    m_InstallPath = key?.GetValue("InstallPath", string.Empty) as string;
                }
                // A key without the value gives an empty path, so the 32-bit key is tried then too.
                if (string.IsNullOrEmpty(m_InstallPath))
                {
                    using (var key = Registry.LocalMachine.OpenSubKey(@"Software\WOW6432Node\Valdenex AS\Valdenex Plenario Integration Agent", false))
                    {
                        m_InstallPath = key?.GetValue("InstallPath", string.Empty) as string;
                    }
                }
            }
            catch (Exception)
            {
                // Ignore
            }
        }

        private static async Task<string> DownloadInstaller()
        {
            var fileName = Path.Combine(Path.GetTempPath(), "PlenarioAgentSetup.exe");
            // An earlier download is removed first, so the file used is always the one fetched in
            // this call.
            if (File.Exists(fileName))
            {
                File.Delete(fileName);
            }
            // GetConfiguration returns null when config.json is missing. The exception that
            // follows, like any download failure, surfaces in Install's message box.
            var config = ClientConfig.GetConfiguration();
            var url = config.IntegrationAgentInstallerUri;
            using (var client = new WebClient())
            {
                await client.DownloadFileTaskAsync(new Uri(url), fileName);
                return fileName;
            }
        }
    }
}
