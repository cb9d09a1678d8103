using Valdenex.Common.HttpClient;

namespace Valdenex.ServeriSky.Client.Services
{
    public static class ClientFactory
    {
        /// <summary>
        /// One factory for the whole program, so every service shares the cached client of its address.
        /// </summary>
        public static ApiHttpClientFactory Factory { get; } = new ApiHttpClientFactory();
    }
}
