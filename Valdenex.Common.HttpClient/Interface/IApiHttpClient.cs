using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Valdenex.Common.HttpClient.Entites;

namespace Valdenex.Common.HttpClient.Interface
{
    /// <summary>
    /// Client bound to one base address, adding access tokens from ClientTokenFactory when
    /// authentication is set.
    /// </summary>
    public interface IApiHttpClient : IDisposable
    {
        /// <summary>
        /// Client token factory used to provide a valid access token
        /// </summary>
        IClientTokenFactory ClientTokenFactory { get; }

        /// <summary>
        /// Sets the authentication details e.g. client_id, client_secret and scope
        /// </summary>
        /// <param name="clientAuthentication">The client authentication details</param>
        void SetAuthentication(ClientAuthentication clientAuthentication);

        /// <summary>
        /// Content is built through a delegate so a fresh HttpContent can be created for each
        /// attempt.
        /// </summary>
        Task<HttpResponseMessage> PostAsync(string requestUri, Func<HttpContent> contentCreator, CancellationToken cancellationToken);

        /// <summary>
        /// ensureSuccess chooses whether a non-success status is returned or turned into an
        /// exception.
        /// </summary>
        Task<HttpResponseMessage> PostAsync(string requestUri, Func<HttpContent> contentCreator, bool ensureSuccess, CancellationToken cancellationToken);
        /// <summary>
        /// Deserializes the response body into T.
        /// </summary>
        Task<T> PostAsync<T>(string requestUri, Func<HttpContent> contentCreator, CancellationToken cancellationToken) where T : class, new();

        /// <summary>
        /// The request Uri is resolved against the client's base address.
        /// </summary>
        Task<HttpResponseMessage> GetAsync(string requestUri, CancellationToken cancellationToken);

        Task<HttpResponseMessage> GetAsync(string requestUri, bool ensureSuccess, CancellationToken cancellationToken);

        Task<T> GetAsync<T>(string requestUri, CancellationToken cancellationToken) where T : class, new();

        Task<HttpResponseMessage> PutAsync(string requestUri, Func<HttpContent> contentCreator, CancellationToken cancellationToken);

        Task<HttpResponseMessage> PutAsync(string requestUri, Func<HttpContent> contentCreator, bool ensureSuccess, CancellationToken cancellationToken);

        Task<HttpResponseMessage> DeleteAsync(string requestUri, CancellationToken cancellationToken);

        Task<HttpResponseMessage> DeleteAsync(string requestUri, bool ensureSuccess, CancellationToken cancellationToken);

        /// <summary>
        /// Sends an <see cref="HttpRequestMessage"/> to the uri specified in RequestUri of the request message.
        /// </summary>
        Task<HttpResponseMessage> SendAsync(Func<HttpRequestMessage> requestMessageCreator, bool ensureSuccess, CancellationToken cancellationToken);

        /// <summary>
        /// Gets the default raw request headers.
        /// </summary>
        IReadOnlyDictionary<string, string[]> DefaultRequestHeaders { get; }

        /// <summary>
        /// Sets the maximum number of seconds for any request done using this client
        /// </summary>
        /// <param name="timeout">Timeout to set or null if the <see cref="System.Net.Http.HttpClient"/> to use it's default behaviour</param>
        void ConfigureRequestTimeout(TimeSpan? timeout);
    }
}
