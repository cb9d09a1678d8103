/*
 * Contract for getting an IApiHttpClient for a base address. A custom message handler, or a token
 * factory with client credentials, can be given as well. Disposing the factory releases the
 * clients it handed out. The shown implementation caches one client per address, so only the first
 * call for an address uses its other arguments.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using Valdenex.Common.HttpClient.Entites;

namespace Valdenex.Common.HttpClient.Interface
{
    public interface IApiHttpClientFactory: IDisposable
    {
        IApiHttpClient GetClient(Uri baseAddress, ApiHttpClientPolicy apiHttpClientPolicy, IDictionary<string, IEnumerable<string>> defaultRequestHeaders = null);
        IApiHttpClient GetClient(Uri baseAddress, HttpMessageHandler httpMessageHandler, ApiHttpClientPolicy apiHttpClientPolicy, IDictionary<string, IEnumerable<string>> defaultRequestHeaders = null);
        IApiHttpClient GetClient(Uri baseAddress, ApiHttpClientPolicy apiHttpClientPolicy, IClientTokenFactory clientTokenFactory, ClientAuthentication clientAuthentication, IDictionary<string, IEnumerable<string>> defaultRequestHeaders = null);
        IApiHttpClient GetClient(Uri baseAddress, HttpMessageHandler httpMessageHandler, ApiHttpClientPolicy apiHttpClientPolicy, IClientTokenFactory clientTokenFactory, ClientAuthentication clientAuthentication, IDictionary<string, IEnumerable<string>> defaultRequestHeaders = null);
    }
}
