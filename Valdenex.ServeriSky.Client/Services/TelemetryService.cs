/*
 * Holds one process-wide Application Insights client, built in the static constructor from the
 * connection string in the client config, so it exists before first use. Customer number and user
 * name are set as global properties that every later telemetry item carries.
 */
using Microsoft.ApplicationInsights;
using Microsoft.ApplicationInsights.Extensibility;
using Valdenex.ServeriSky.Client.Configuration;

namespace Valdenex.ServeriSky.Client.Services
{
    public static class TelemetryService
    {
        static TelemetryService()
        {
            var configuration = TelemetryConfiguration.CreateDefault();
            configuration.ConnectionString = ClientConfig.GetAppiConnectionString();
            Client = new TelemetryClient(configuration);
        }

        public static TelemetryClient Client { get; }

        /// <summary>
        /// Kept on the client's context, so all telemetry sent afterwards names the customer.
        /// </summary>
        public static void SetCustomerNumber(int customerNumber)
        {
            Client.Context.GlobalProperties["CustomerNumber"] = customerNumber.ToString();
        }

        public static void SetUserName(string userName)
        {
            Client.Context.GlobalProperties["User"] = userName;
        }
    }
}
