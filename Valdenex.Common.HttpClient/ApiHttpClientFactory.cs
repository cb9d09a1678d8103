/*
 * Hands out API clients and keeps one per base address in a thread-safe cache until the factory is
 * disposed. Every GetClient overload goes through ConcurrentDictionary.GetOrAdd. The first call
 * for a Uri therefore fixes that client's handler, policy, headers and authentication. Later calls
 * with an equal Uri get the same instance, and their other arguments are not used.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net.Http;
using Valdenex.Common.HttpClient.Entites;
using Valdenex.Common.HttpClient.Interface;

namespace Valdenex.Common.HttpClient
{
    public sealed class ApiHttpClientFactory: IApiHttpClientFactory
    {
        /// <summary>
        /// Keyed by the Uri alone, so equal addresses with different policies or credentials share
        /// one client.
        /// </summary>
        private readonly ConcurrentDictionary<Uri, ApiHttpClient> m_CachedClients = new ConcurrentDictionary<Uri, ApiHttpClient>();

        public IApiHttpClient GetClient(Uri baseAddress, ApiHttpClientPolicy apiHttpClientPolicy, IDictionary<string, IEnumerable<string>> defaultRequestHeaders = null)
        {
            // Forwards a null handler to the handler-taking overload.
            return GetClient(baseAddress, null, apiHttpClientPolicy, defaultRequestHeaders);
        }

        public IApiHttpClient GetClient(Uri baseAddress, HttpMessageHandler httpMessageHandler, ApiHttpClientPolicy apiHttpClientPolicy, IDictionary<string, IEnumerable<string>> defaultRequestHeaders = null)
        {
            return m_CachedClients.GetOrAdd(baseAddress, uri => new ApiHttpClient(uri, httpMessageHandler, apiHttpClientPolicy, defaultRequestHeaders));
        }

        public IApiHttpClient GetClient(Uri baseAddress, ApiHttpClientPolicy apiHttpClientPolicy, IClientTokenFactory clientTokenFactory, ClientAuthentication clientAuthentication, IDictionary<string, IEnumerable<string>> defaultRequestHeaders = null)
        {
            return m_CachedClients.GetOrAdd(baseAddress, uri =>
            {
                // Uses the ApiHttpClient constructor without a handler. The token factory is
                // attached before the client is stored in the cache.
                var client = new ApiHttpClient(uri, apiHttpClientPolicy, defaultRequestHeaders)
                    { ClientTokenFactory = clientTokenFactory };

                // Authentication is set inside the factory delegate, so it applies only when this
                // call creates the client.
                client.SetAuthentication(clientAuthentication);

                return client;
            });
        }

        public IApiHttpClient GetClient(Uri baseAddress, HttpMessageHandler httpMessageHandler, ApiHttpClientPolicy apiHttpClientPolicy, IClientTokenFactory clientTokenFactory, ClientAuthentication clientAuthentication, IDictionary<string, IEnumerable<string>> defaultRequestHeaders = null)
        {
            return m_CachedClients.GetOrAdd(baseAddress, uri =>
            {
                var client = new ApiHttpClient(uri, httpMessageHandler, apiHttpClientPolicy, defaultRequestHeaders)
                    { ClientTokenFactory = clientTokenFactory };

                client.SetAuthentication(clientAuthentication);

                return client;
            });
        }

        /// <summary>
        /// Disposes every cached client; references handed out earlier by GetClient then point at
        /// disposed clients.
        /// </summary>
        public void Dispose()
        {
            foreach (var keyValuePair in m_CachedClients)
            {
                keyValuePair.Value.Dispose();
            }
        }
    }
}
