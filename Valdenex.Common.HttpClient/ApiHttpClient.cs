/*
 * Sends GET, POST, PUT, DELETE and caller-built requests through one HttpClient per instance,
 * running each send inside two nested Polly policy chains. The outer chain comes from
 * CreateRetryPolicy. It retries transient failures and configured status codes with exponential
 * waits under an overall timeout, optionally behind a circuit breaker. Each of its attempts runs
 * the chain from CreateAuthenticationPolicy, which resends up to twice on 401 and asks
 * ClientTokenFactory to renew the token between sends. Every request method first gets a token
 * from ClientTokenFactory using the stored ClientAuthentication, carries it with the caller's
 * cancellation token in a Polly context, and builds a fresh HttpRequestMessage per send with that
 * token as its bearer header. The client, the default headers and the breaker state belong to the
 * instance, so all concurrent calls share them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using IdentityModel.Client;
using Valdenex.Common.HttpClient.Entites;
using Valdenex.Common.HttpClient.Interface;
using Newtonsoft.Json;
using Polly;
using Polly.CircuitBreaker;
using Polly.Extensions.Http;
using Polly.Retry;
using Polly.Timeout;
using Polly.Wrap;

namespace Valdenex.Common.HttpClient
{
    /// <summary>
    /// Wrapper for <see cref="System.Net.Http.HttpClient"/>
    /// </summary>
    public class ApiHttpClient : IApiHttpClient, IDisposable
    {
        /// <summary>
        /// Context key for the current Token. The send delegates read it on every send, and the 401
        /// retry callback overwrites it with a renewed token.
        /// </summary>
        private const string ACCESS_TOKEN_KEY = "token";
        /// <summary>
        /// Context key for the caller's CancellationToken, so the 401 retry callback, which only
        /// receives the context, can pass it to RenewToken. The callback casts it without a check,
        /// so every context run through the authentication policy has to carry this key.
        /// </summary>
        private const string CANCELLATION_TOKEN_KEY = "cancellationToken";
        /// <summary>
        /// Shared by every call on this instance and set only by the internal constructors, so it
        /// stays null when only the protected constructor runs.
        /// </summary>
        private readonly System.Net.Http.HttpClient m_HttpClient;
        /// <summary>
        /// Never null after construction. TimeoutInSeconds, MaxRetries and the breaker settings are
        /// read once when the chains are built, while RetryOnStatusCodes is read again for each
        /// response.
        /// </summary>
        private readonly ApiHttpClientPolicy m_ApiHttpClientPolicy;
        /// <summary>
        /// Passed as is to GetToken and RenewToken and read at each use, so a change through
        /// SetAuthentication reaches later requests and later renewals. It is null until
        /// SetAuthentication is called.
        /// </summary>
        private ClientAuthentication m_ClientAuthentication;
        /// <summary>
        /// A timeout around a retry-on-401 chain, run once inside each attempt of m_RetryPolicy.
        /// </summary>
        private readonly AsyncPolicyWrap<HttpResponseMessage> m_AuthenticationPolicy;
        /// <summary>
        /// Built once per instance, so when the circuit breaker is enabled, its failure count and
        /// open state span all calls made through this client.
        /// </summary>
        private readonly AsyncPolicyWrap<HttpResponseMessage> m_RetryPolicy;

        /// <inheritdoc />
        public IClientTokenFactory ClientTokenFactory { get; internal set; }

        /// <summary>
        /// Initialize <see cref="ApiHttpClient"/>
        /// </summary>
        /// <param name="apiHttpClientPolicy">Policies for <see cref="ApiHttpClient"/> <paramref name="apiHttpClientPolicy"/></param>
        protected ApiHttpClient(ApiHttpClientPolicy apiHttpClientPolicy)
        {
            // Must come before the two Create calls below, because both read
            // m_ApiHttpClientPolicy.
            m_ApiHttpClientPolicy = apiHttpClientPolicy ?? new ApiHttpClientPolicy();
            m_AuthenticationPolicy = CreateAuthenticationPolicy();
            m_RetryPolicy = CreateRetryPolicy();
        }

        /// <summary>
        /// Initialize <see cref="ApiHttpClient"/>
        /// </summary>
        /// <param name="baseAddress">The base address for HTTP client</param>
        /// <param name="apiHttpClientPolicy">Policies for <see cref="ApiHttpClient"/></param>
        /// <param name="defaultRequestHeaders">Default HTTP request headers for all client requests</param>
        internal ApiHttpClient(Uri baseAddress, ApiHttpClientPolicy apiHttpClientPolicy, IDictionary<string, IEnumerable<string>> defaultRequestHeaders = null)
            : this(baseAddress, null, apiHttpClientPolicy, defaultRequestHeaders)
        {
        }

        /// <summary>
        /// Initialize <see cref="ApiHttpClient"/>
        /// </summary>
        /// <param name="baseAddress">The base address for HTTP client</param>
        /// <param name="httpMessageHandler">The default <see cref="HttpMessageHandler"/> for handling all request and response messages</param>
        /// <param name="apiHttpClientPolicy">Policies for <see cref="ApiHttpClient"/></param>
        /// <param name="defaultRequestHeaders">Default HTTP request headers for all client requests</param>
        internal ApiHttpClient(Uri baseAddress, HttpMessageHandler httpMessageHandler, ApiHttpClientPolicy apiHttpClientPolicy, IDictionary<string, IEnumerable<string>> defaultRequestHeaders = null)
            : this(apiHttpClientPolicy)
        {
            // Runs before the client exists. It changes the process-wide ServicePoint for the base
            // address's scheme, host and port, so other clients using the same endpoint see it
            // too.
            SetConnectionLeaseTimeout(baseAddress);
            // A supplied handler becomes owned by the client: the one-argument HttpClient
            // constructor disposes its handler when the client is disposed.
            if (httpMessageHandler != null)
            {
                m_HttpClient = new System.Net.Http.HttpClient(httpMessageHandler);
                m_HttpClient.BaseAddress = baseAddress;
            }
            else
            {
                m_HttpClient = new System.Net.Http.HttpClient();
                m_HttpClient.BaseAddress = baseAddress;
            }
            // These headers go on every send, retries included. Adding the same key twice appends
            // values instead of replacing them.
            AddDefaultHeaders(defaultRequestHeaders);
        }

        /// <inheritdoc />
        public IReadOnlyDictionary<string, string[]> DefaultRequestHeaders
        {
            get
            {
                // Builds a new snapshot on each read, so editing it does not change the client.
                // Bearer tokens never appear here because the send methods set them on each
                // request instead.
                return m_HttpClient.DefaultRequestHeaders.ToDictionary(x => x.Key, x => x.Value.ToArray());
            }
        }

        /// <summary>
        /// HttpClient.Timeout limits each single send, while the Polly timeouts limit a whole chain
        /// of attempts. Null removes the per-send limit. HttpClient throws
        /// InvalidOperationException if Timeout changes after its first request, so this has to run
        /// before any send.
        /// </summary>
        public void ConfigureRequestTimeout(TimeSpan? timeout)
        {
            m_HttpClient.Timeout = timeout ?? System.Threading.Timeout.InfiniteTimeSpan;
        }

        /// <summary>
        /// Request header 'Authorization'
        /// </summary>
        /// <param name="clientAuthentication">The request client authentication access token</param>
        public void SetAuthentication(ClientAuthentication clientAuthentication)
        {
            // No token is fetched here. The value is picked up by the next GetToken or RenewToken
            // call, including renewals inside calls already running.
            m_ClientAuthentication = clientAuthentication;
        }

        /// <inheritdoc />
        public void Dispose()
        {
            // Null-conditional because an instance built only through the protected constructor
            // has no client. Disposing the client also disposes its handler, including one passed
            // to the constructor.
            m_HttpClient?.Dispose();
        }

        private static void SetConnectionLeaseTimeout(Uri baseAddress)
        {
            // Sets the lease to 60000 ms, which is 60 s. A pooled connection to this endpoint is
            // closed once it has been open that long and its current request ends.
            ServicePointManager.FindServicePoint(baseAddress).ConnectionLeaseTimeout = 60000;
        }

        private AsyncPolicyWrap<HttpResponseMessage> CreateAuthenticationPolicy()
        {

            // Uses Polly's default optimistic strategy, which works by cancelling the token given
            // to the delegate. That is why each delegate passes cToken to SendAsync. When the
            // limit is reached, it throws TimeoutRejectedException.
            AsyncTimeoutPolicy timeoutPolicy = Policy.TimeoutAsync(TimeSpan.FromSeconds(m_ApiHttpClientPolicy.TimeoutInSeconds));

            // Only a 401 result triggers a resend, and exceptions pass straight out to the outer
            // chain. Two resends allow at most three sends per outer attempt.
            AsyncRetryPolicy<HttpResponseMessage> retryPolicy = Policy.HandleResult<HttpResponseMessage>(message => message.StatusCode == HttpStatusCode.Unauthorized)
                                                                      .RetryAsync(2, (result, retryCount, context) =>
                                                                      {
                                                                          // Runs synchronously between sends. With no factory,
                                                                          // or when RenewToken returns null, the context is
                                                                          // left unchanged and the next send reuses the old
                                                                          // token.
                                                                          var token = this.ClientTokenFactory?.RenewToken(m_HttpClient, m_ClientAuthentication, (CancellationToken)context[CANCELLATION_TOKEN_KEY]);
                                                                          if (token == null)
                                                                          {
                                                                              return;
                                                                          }
                                                                          // The calling methods always put this key in the
                                                                          // context, even with a null value, so the overwrite
                                                                          // below is the usual path. The Add branch only
                                                                          // matters for a context started without the key.
                                                                          if (!context.TryGetValue(ACCESS_TOKEN_KEY, out _))
                                                                          {
                                                                              context.Add(ACCESS_TOKEN_KEY, token);
                                                                              return;
                                                                          }
                                                                          // The next send reads the key afresh, which is how
                                                                          // it picks up the renewed bearer token.
                                                                          context[ACCESS_TOKEN_KEY] = token;
                                                                      });

            // The timeout is outer, so its TimeoutInSeconds limit covers all three sends together
            // rather than each one.
            return timeoutPolicy.WrapAsync(retryPolicy);
        }

        private AsyncPolicyWrap<HttpResponseMessage> CreateRetryPolicy()
        {
            // HandleTransientHttpError matches HttpRequestException, any 5xx and 408, and the
            // predicate adds the configured codes. Retry n waits 2^n seconds: with MaxRetries 3
            // the waits are 2, 4 and 8 s, giving up to four attempts.
            AsyncRetryPolicy<HttpResponseMessage> retryPolicy = HttpPolicyExtensions.HandleTransientHttpError()
                                                                                    .OrResult(message =>
                                                                                    {
                                                                                        // Success codes are never retried, even if listed in
                                                                                        // RetryOnStatusCodes.
                                                                                        if (message.IsSuccessStatusCode) return false;

                                                                                        // A null list leaves only the transient cases. A 401
                                                                                        // still left after the inner chain's resends is
                                                                                        // retried here only if 401 is listed.
                                                                                        if (m_ApiHttpClientPolicy.RetryOnStatusCodes != null &&
                                                                                            m_ApiHttpClientPolicy.RetryOnStatusCodes.Contains(message.StatusCode)) return true;

                                                                                        return false;
                                                                                    })
                                                                                    .WaitAndRetryAsync(m_ApiHttpClientPolicy.MaxRetries, retryAttempt => TimeSpan.FromSeconds(Math.Pow(2, retryAttempt)));

            // This timeout spans every attempt and every wait. With TimeoutInSeconds 10 and
            // MaxRetries 3, the third attempt starts at 6 s and its 8 s wait would end at 14 s, so
            // the timeout cancels that wait at 10 s and throws TimeoutRejectedException.
            AsyncTimeoutPolicy timeoutPolicy = Policy.TimeoutAsync(TimeSpan.FromSeconds(m_ApiHttpClientPolicy.TimeoutInSeconds));
            // With the breaker disabled, the chain is just the timeout around the retry.
            if (!m_ApiHttpClientPolicy.EnableCircuitBreaker) return timeoutPolicy.WrapAsync(retryPolicy);

            // Counts only thrown HttpRequestException, not failing status codes. After
            // CircuitBreakerMaxFailingCalls consecutive failures it opens for
            // CircuitBreakerMaxTimeoutSeconds. While open, calls fail at once with
            // BrokenCircuitException, which the retry does not handle, so it passes out to the
            // caller.
            AsyncCircuitBreakerPolicy breakerPolicy = Policy.Handle<HttpRequestException>()
                                                            .CircuitBreakerAsync(m_ApiHttpClientPolicy.CircuitBreakerMaxFailingCalls, TimeSpan.FromSeconds(m_ApiHttpClientPolicy.CircuitBreakerMaxTimeoutSeconds));

            // The breaker is innermost, so it sees each retry attempt separately: one call whose
            // three attempts all throw adds three failures to the count.
            return timeoutPolicy.WrapAsync(retryPolicy).WrapAsync(breakerPolicy);
        }

        /// <inheritdoc />
        public Task<HttpResponseMessage> PostAsync(string requestUri, Func<HttpContent> contentCreator, CancellationToken cancellationToken)
        {
            // Defaults ensureSuccess to true, so a failing final response throws instead of being
            // returned.
            return PostAsync(requestUri, contentCreator, true, cancellationToken);
        }

        /// <inheritdoc />
        public async Task<HttpResponseMessage> PostAsync(string requestUri, Func<HttpContent> contentCreator, bool ensureSuccess, CancellationToken cancellationToken)
        {
            // Fetched once, before any policy runs. With no factory the token stays null and
            // requests go out without a bearer header.
            Token token = this.ClientTokenFactory?.GetToken(m_HttpClient, m_ClientAuthentication, cancellationToken);

            // The outer retry runs the whole inner 401 chain as one attempt and passes its linked
            // retryToken down. Each attempt gets a new context dictionary, so it starts again from
            // the token fetched above, not from one renewed in an earlier attempt.
            HttpResponseMessage response = await m_RetryPolicy.ExecuteAsync(async retryToken => await m_AuthenticationPolicy.ExecuteAsync(async (context, cToken) =>
                                                                             {
                                                                                 // Request and content are built anew on every send
                                                                                 // because an HttpRequestMessage can be sent only
                                                                                 // once. contentCreator therefore has to work when
                                                                                 // called repeatedly.
                                                                                 var request = new HttpRequestMessage(HttpMethod.Post, requestUri) { Content = contentCreator() };
                                                                                 if (context.TryGetValue(ACCESS_TOKEN_KEY, out var existingToken) && existingToken != null)
                                                                                 {
                                                                                     // The token goes on this request alone, since the
                                                                                     // shared HttpClient's default headers are read by
                                                                                     // concurrent calls.
                                                                                     request.SetBearerToken(((Token)existingToken).AccessToken);
                                                                                 }

                                                                                 // cToken is linked to both Polly timeouts and to the
                                                                                 // caller's token, so any of them cancels the send.
                                                                                 return await m_HttpClient.SendAsync(request, cToken).ConfigureAwait(false);
                                                                             }, new Dictionary<string, object>()
                                                                             {
                                                                                 {ACCESS_TOKEN_KEY, token},
                                                                                 {CANCELLATION_TOKEN_KEY, cancellationToken}
                                                                             }, retryToken).ConfigureAwait(false), cancellationToken).ConfigureAwait(false);

            // Runs after all retries. A final 401, 5xx or listed code becomes an
            // HttpRequestException here. With ensureSuccess false, the caller gets that last
            // response as is.
            if (ensureSuccess) response.EnsureSuccessStatusCode();

            return response;
        }

        /// <inheritdoc />

        public async Task<T> PostAsync<T>(string requestUri, Func<HttpContent> contentCreator, CancellationToken cancellationToken) where T : class, new()
        {
            // Same two-layer send path and per-send request rebuild as the non-generic POST.
            Token token = this.ClientTokenFactory?.GetToken(m_HttpClient, m_ClientAuthentication, cancellationToken);

            HttpResponseMessage response = await m_RetryPolicy.ExecuteAsync(async retryToken => await m_AuthenticationPolicy.ExecuteAsync(async (context, cToken) =>
                                                                             {
                                                                                 var request = new HttpRequestMessage(HttpMethod.Post, requestUri) { Content = contentCreator() };
                                                                                 if (context.TryGetValue(ACCESS_TOKEN_KEY, out var existingToken) && existingToken != null)
                                                                                 {
                                                                                     request.SetBearerToken(((Token)existingToken).AccessToken);
                                                                                 }

                                                                                 return await m_HttpClient.SendAsync(request, cToken).ConfigureAwait(false);
                                                                             }, new Dictionary<string, object>()
                                                                             {
                                                                                 {ACCESS_TOKEN_KEY, token},
                                                                                 {CANCELLATION_TOKEN_KEY, cancellationToken}
                                                                             }, retryToken).ConfigureAwait(false), cancellationToken).ConfigureAwait(false);

            // Always enforced here, so a failing response never reaches the deserializer.
            response.EnsureSuccessStatusCode();

            // Reads the whole body as a string and maps it to T with Newtonsoft.Json. Properties
            // missing from the JSON keep the values that T's parameterless constructor gives them.
            return JsonConvert.DeserializeObject<T>(await response.Content.ReadAsStringAsync());
        }

        /// <inheritdoc />
        public Task<HttpResponseMessage> GetAsync(string requestUri, CancellationToken cancellationToken)
        {
            // Defaults ensureSuccess to true.
            return GetAsync(requestUri, true, cancellationToken);
        }

        /// <inheritdoc />

        public async Task<HttpResponseMessage> GetAsync(string requestUri, bool ensureSuccess, CancellationToken cancellationToken)
        {
            Token token = this.ClientTokenFactory?.GetToken(m_HttpClient, m_ClientAuthentication, cancellationToken);

            HttpResponseMessage response = await m_RetryPolicy.ExecuteAsync(async retryToken => await m_AuthenticationPolicy.ExecuteAsync(async (context, cToken) =>
                                                                             {
                                                                                 // GET carries no content, so only the request object
                                                                                 // is rebuilt per send.
                                                                                 var request = new HttpRequestMessage(HttpMethod.Get, requestUri);
                                                                                 if (context.TryGetValue(ACCESS_TOKEN_KEY, out var existingToken) && existingToken != null)
                                                                                 {
                                                                                     request.SetBearerToken(((Token)existingToken).AccessToken);
                                                                                 }

                                                                                 return await m_HttpClient.SendAsync(request, cToken).ConfigureAwait(false);
                                                                             }, new Dictionary<string, object>()
                                                                             {
                                                                                 {ACCESS_TOKEN_KEY, token},
                                                                                 {CANCELLATION_TOKEN_KEY, cancellationToken}
                                                                             }, retryToken).ConfigureAwait(false), cancellationToken).ConfigureAwait(false);

            // With ensureSuccess false, a final non-success response, such as a 401 after both
            // renewals, is returned rather than thrown.
            if (ensureSuccess) response.EnsureSuccessStatusCode();

            return response;
        }

        /// <inheritdoc />

        public async Task<T> GetAsync<T>(string requestUri, CancellationToken cancellationToken) where T : class, new()
        {
            // A null token from a missing factory means the request goes out unauthenticated, and
            // a 401 is then resent unchanged up to twice.
            Token token = this.ClientTokenFactory?.GetToken(m_HttpClient, m_ClientAuthentication, cancellationToken);

            HttpResponseMessage response = await m_RetryPolicy.ExecuteAsync(async retryToken => await m_AuthenticationPolicy.ExecuteAsync(async (context, cToken) =>
                                                                             {
                                                                                 var request = new HttpRequestMessage(HttpMethod.Get, requestUri);
                                                                                 if (context.TryGetValue(ACCESS_TOKEN_KEY, out var existingToken) && existingToken != null)
                                                                                 {
                                                                                     request.SetBearerToken(((Token)existingToken).AccessToken);
                                                                                 }

                                                                                 return await m_HttpClient.SendAsync(request, cToken).ConfigureAwait(false);
                                                                             }, new Dictionary<string, object>()
                                                                             {
                                                                                 {ACCESS_TOKEN_KEY, token},
                                                                                 {CANCELLATION_TOKEN_KEY, cancellationToken}
                                                                             }, retryToken).ConfigureAwait(false), cancellationToken).ConfigureAwait(false);

            // A failing status throws HttpRequestException before the body is read.
            response.EnsureSuccessStatusCode();

            // Newtonsoft.Json maps the body onto T.
            return JsonConvert.DeserializeObject<T>(await response.Content.ReadAsStringAsync().ConfigureAwait(false));
        }

        /// <inheritdoc />
        public Task<HttpResponseMessage> PutAsync(string requestUri, Func<HttpContent> contentCreator, CancellationToken cancellationToken)
        {
            // Defaults ensureSuccess to true.
            return PutAsync(requestUri, contentCreator, true, cancellationToken);
        }

        /// <inheritdoc />

        public async Task<HttpResponseMessage> PutAsync(string requestUri, Func<HttpContent> contentCreator, bool ensureSuccess, CancellationToken cancellationToken)
        {
            Token token = this.ClientTokenFactory?.GetToken(m_HttpClient, m_ClientAuthentication, cancellationToken);

            HttpResponseMessage response = await m_RetryPolicy.ExecuteAsync(async retryToken => await m_AuthenticationPolicy.ExecuteAsync(async (context, cToken) =>
                                                                             {
                                                                                 // contentCreator runs once per send, since content
                                                                                 // attached to a sent request cannot be reused for
                                                                                 // the next one.
                                                                                 var request = new HttpRequestMessage(HttpMethod.Put, requestUri) { Content = contentCreator() };
                                                                                 if (context.TryGetValue(ACCESS_TOKEN_KEY, out var existingToken) && existingToken != null)
                                                                                 {
                                                                                     request.SetBearerToken(((Token)existingToken).AccessToken);
                                                                                 }

                                                                                 return await m_HttpClient.SendAsync(request, cToken).ConfigureAwait(false);
                                                                             }, new Dictionary<string, object>()
                                                                             {
                                                                                 {ACCESS_TOKEN_KEY, token},
                                                                                 {CANCELLATION_TOKEN_KEY, cancellationToken}
                                                                             }, retryToken).ConfigureAwait(false), cancellationToken).ConfigureAwait(false);

            // Same end-of-retries check as the other methods: throw on failure only when
            // ensureSuccess is set.
            if (ensureSuccess) response.EnsureSuccessStatusCode();

            return response;
        }

        /// <inheritdoc />

        public async Task<HttpResponseMessage> SendAsync(Func<HttpRequestMessage> requestMessageCreator, bool ensureSuccess, CancellationToken cancellationToken)
        {
            // Same flow as the verb methods, except the caller builds the whole request.
            Token token = this.ClientTokenFactory?.GetToken(m_HttpClient, m_ClientAuthentication, cancellationToken);
            HttpResponseMessage response = await m_RetryPolicy.ExecuteAsync(async retryToken => await m_AuthenticationPolicy.ExecuteAsync(async (context, cToken) =>
                                                                             {
                                                                                 // Called once per send and must return a new
                                                                                 // HttpRequestMessage each time, because HttpClient
                                                                                 // rejects a message it has already sent. When the
                                                                                 // caller sets Authorization, a 401 still triggers
                                                                                 // RenewToken and a resend, but the resend keeps the
                                                                                 // caller's header.
                                                                                 var request = requestMessageCreator();
                                                                                 // An Authorization header that the caller set is kept.
                                                                                 if (context.TryGetValue(ACCESS_TOKEN_KEY, out var existingToken) && existingToken != null && request.Headers.Authorization == null)
                                                                                 {
                                                                                     request.SetBearerToken(((Token)existingToken).AccessToken);
                                                                                 }

                                                                                 return await m_HttpClient.SendAsync(request, cToken).ConfigureAwait(false);
                                                                             }, new Dictionary<string, object>()
                                                                             {
                                                                                 {ACCESS_TOKEN_KEY, token},
                                                                                 {CANCELLATION_TOKEN_KEY, cancellationToken}
                                                                             }, retryToken).ConfigureAwait(false), cancellationToken).ConfigureAwait(false);

            // The caller chooses whether a failing final response throws.
            if (ensureSuccess) response.EnsureSuccessStatusCode();

            return response;
        }

        /// <inheritdoc />
        public Task<HttpResponseMessage> DeleteAsync(string requestUri, CancellationToken cancellationToken)
        {
            // Defaults ensureSuccess to true.
            return DeleteAsync(requestUri, true, cancellationToken);
        }

        /// <inheritdoc />

        public async Task<HttpResponseMessage> DeleteAsync(string requestUri, bool ensureSuccess, CancellationToken cancellationToken)
        {
            Token token = this.ClientTokenFactory?.GetToken(m_HttpClient, m_ClientAuthentication, cancellationToken);

            HttpResponseMessage response = await m_RetryPolicy.ExecuteAsync(async retryToken => await m_AuthenticationPolicy.ExecuteAsync(async (context, cToken) =>
                                                                             {
                                                                                 // DELETE has no body, so the request is simply
                                                                                 // rebuilt for each send.
                                                                                 var request = new HttpRequestMessage(HttpMethod.Delete, requestUri);
                                                                                 if (context.TryGetValue(ACCESS_TOKEN_KEY, out var existingToken) && existingToken != null)
                                                                                 {
                                                                                     request.SetBearerToken(((Token)existingToken).AccessToken);
                                                                                 }

                                                                                 return await m_HttpClient.SendAsync(request, cToken).ConfigureAwait(false);
                                                                             }, new Dictionary<string, object>()
                                                                             {
                                                                                 {ACCESS_TOKEN_KEY, token},
                                                                                 {CANCELLATION_TOKEN_KEY, cancellationToken}
                                                                             }, retryToken).ConfigureAwait(false), cancellationToken).ConfigureAwait(false);

            // Runs after both policy layers are done, so it only sees the last response.
            if (ensureSuccess) response.EnsureSuccessStatusCode();

            return response;
        }

        /// <summary>
        /// HttpRequestHeaders.Add validates each name and value and throws on ones it rejects, such
        /// as content headers like Content-Type. Since this runs from the constructor, such a
        /// header makes construction fail.
        /// </summary>
        private void AddDefaultHeaders(IEnumerable<KeyValuePair<string, IEnumerable<string>>> headers)
        {
            // Null means no extra default headers.
            if (headers == null) return;

            foreach (KeyValuePair<string, IEnumerable<string>> header in headers)
            {
                m_HttpClient.DefaultRequestHeaders.Add(header.Key, header.Value);
            }
        }
    }
}
