/*
 * Main launcher window: Connect hands off to the WVD connection service passed in by the app, and
 * Options opens a modal options dialog owned by this window. The integration-agent button installs
 * the agent when it is missing and launches it otherwise. The button is enabled only while the
 * agent is not running, and this is rechecked on activation and after each install or launch.
 */
using System.Windows;
using Valdenex.ServeriSky.Client.Services;

namespace Valdenex.ServeriSky.Client.View
{
    public partial class MainWindow : Window
    {
        private readonly WvdConnectionService m_WvdConnectionService;
        private readonly IntegrationAgentService m_IntegrationAgentService = new IntegrationAgentService();

        public MainWindow(WvdConnectionService wvdConnectionService)
        {
            m_WvdConnectionService = wvdConnectionService;
            InitializeComponent();
        }

        private void OnConnect(object sender, RoutedEventArgs e)
        {
            m_WvdConnectionService.Connect();
        }

        private void OnOptions(object sender, RoutedEventArgs e)
        {
            new OptionsWindow { Owner = this }.ShowDialog();
        }

        private async void OnIntegrationAgent(object sender, RoutedEventArgs e)
        {
            // Disabled for the whole install or launch so a second click can't start another one.
            m_IntegrationAgentButton.IsEnabled = false;
            if (!m_IntegrationAgentService.IsInstalled())
            {
                await m_IntegrationAgentService.Install();
            }
            else
            {
                await m_IntegrationAgentService.Launch();
            }
            // Recomputes the button state, so it stays disabled if the agent now runs.
            OnActivated(sender, e);
        }

        /// <summary>
        /// The agent may be started or stopped outside the launcher, so its state is read again
        /// whenever the window comes to the front.
        /// </summary>
        private void OnActivated(object sender, System.EventArgs e)
        {
            m_IntegrationAgentButton.IsEnabled = !m_IntegrationAgentService.IsRunning();
        }
    }
}
