/*
 * Startup makes sure a customer number and a user name are stored before the main window opens.
 * The number is looked for in the saved config, then in legacy settings, then on the network
 * drive; if none is found, the customer-number dialog is shown only when the postponed check is
 * due. A user-name dialog follows if no name is stored, then the WVD connection service is
 * initialised and handed to the main window. On exit the shared cancellation source stops pending
 * work and queued telemetry is flushed.
 */
using System;
using System.Threading;
using System.Windows;
using Valdenex.ServeriSky.Client.Configuration;
using Valdenex.ServeriSky.Client.Services;
using Valdenex.ServeriSky.Client.View;

namespace Valdenex.ServeriSky.Client
{
    public partial class App : Application
    {
        /// <summary>
        /// Cancelled on exit, so downloads still under way stop with the program.
        /// </summary>
        public static CancellationTokenSource CancellationTokenSource { get; } = new CancellationTokenSource();

        protected override async void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            var config = UserConfigService.ReadConfiguration();
            // A missing or non-positive number counts as unset, and both lookups below count as
            // failed when they give zero or less.
            if (config.CustomerNumber == null || config.CustomerNumber <= 0)
            {
                var customerNumber = CustomerNumberService.GetFromLegacySettings();
                if (customerNumber <= 0)
                {
                    customerNumber = CustomerNumberService.GetFromNetworkDrive();
                }
                if (customerNumber > 0)
                {
                    config.CustomerNumber = customerNumber;
                    UserConfigService.WriteConfiguration(config);
                }
                else if (config.NextCheckCustomerNumber == null || config.NextCheckCustomerNumber < DateTime.Now)
                {
                    new CustomerNumberWindow().ShowDialog();
                }
            }

            // The config is read again rather than reusing config, which predates anything the
            // customer-number dialog wrote.
            if (string.IsNullOrWhiteSpace(UserConfigService.ReadConfiguration().UserName))
            {
                new UserNameWindow().ShowDialog();
            }

            var wvdConnectionService = new WvdConnectionService();
            await wvdConnectionService.Initialize();

            // The dialogs above closed while ShutdownMode was OnExplicitShutdown; from here on the
            // main window's close ends the program.
            MainWindow = new MainWindow(wvdConnectionService);
            ShutdownMode = ShutdownMode.OnMainWindowClose;
            MainWindow.Show();
        }

        protected override void OnExit(ExitEventArgs e)
        {
            CancellationTokenSource.Cancel();
            // Sends telemetry still buffered in the client before the process ends.
            TelemetryService.Client.Flush();
            base.OnExit(e);
        }
    }
}
