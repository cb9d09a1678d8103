/*
 * Gets OAuth client-credentials tokens from the token endpoint under the configured authority and
 * caches one Token per client id and scope. GetToken requests a token only when its key is
 * missing. RenewToken always requests one and copies the values into the cached instance, so
 * earlier Token references see the renewal. All requests share one Polly policy across every key,
 * so its circuit breaker state is common to all clients and scopes.
 */
using System;
using System.Collections.Concurrent;
using System.Net.Http;
using System.Threading;
using IdentityModel.Client;
using Valdenex.Common.HttpClient.Config;
using Valdenex.Common.HttpClient.Entites;
using Valdenex.Common.HttpClient.Interface;
using Polly;
using Polly.Wrap;

namespace Valdenex.Common.HttpClient
{
    public sealed class ClientTokenFactory : IClientTokenFactory
    {
        private readonly SecureTokenServiceConfiguration m_Configuration;
        private readonly PolicyWrap m_RetryPolicy;
        private readonly ConcurrentDictionary<string, Token> m_TokenCache = new ConcurrentDictionary<string, Token>();

        public ClientTokenFactory(SecureTokenServiceConfiguration configuration)
        {
            m_Configuration = configuration;
            m_RetryPolicy = CreatePolicies();
        }
        
        public Token GetToken(HttpMessageInvoker httpMessageInvoker, ClientAuthentication clientAuthentication, CancellationToken cancellationToken)
        {
            // The key joins ClientId and Scope: ClientId "app" and Scope "read" give "app_read".
            // If RequestToken throws, nothing is cached and the exception reaches the caller.
            return m_TokenCache.GetOrAdd($"{clientAuthentication.ClientId}_{clientAuthentication.Scope}", (key) => RequestToken(httpMessageInvoker, clientAuthentication.ClientId, clientAuthentication.ClientSecret, clientAuthentication.Scope, cancellationToken));
        }

        public Token RenewToken(HttpMessageInvoker httpMessageInvoker, ClientAuthentication clientAuthentication, CancellationToken cancellationToken)
        {
            // The add branch covers a key never fetched. The update branch overwrites the cached
            // object's fields rather than replacing the object.
            return m_TokenCache.AddOrUpdate($"{clientAuthentication.ClientId}_{clientAuthentication.Scope}", (key) => RequestToken(httpMessageInvoker, clientAuthentication.ClientId, clientAuthentication.ClientSecret, clientAuthentication.Scope, cancellationToken),
                (key, existingToken) =>
                {
                    var requestResult = RequestToken(httpMessageInvoker, clientAuthentication.ClientId, clientAuthentication.ClientSecret, clientAuthentication.Scope, cancellationToken);
                    existingToken.AccessToken = requestResult.AccessToken;
                    existingToken.IdentityToken = requestResult.IdentityToken;
                    existingToken.RefreshToken = requestResult.RefreshToken;

                    return existingToken;
                });
        }

        private Token RequestToken(HttpMessageInvoker httpClient, string clientId, string clientSecret, string scope, CancellationToken cancellationToken)
        {
            return m_RetryPolicy
                .Execute(() =>
                {
                    // Blocks on the async IdentityModel call, so the caller's thread waits through
                    // the request and any retry delays.
                    var result = httpClient.RequestClientCredentialsTokenAsync(new ClientCredentialsTokenRequest
                    {
                        Address = $"{m_Configuration.Authority}/connect/token",
                        ClientId = clientId,
                        ClientSecret = clientSecret,
                        Scope = scope
                    }, cancellationToken).GetAwaiter().GetResult();

                    // An error response is turned into an HttpRequestException, so both policies
                    // handle it like a transport failure.
                    if (result.IsError)
                    {
                        throw new HttpRequestException($"{m_Configuration.Authority}/connect/token returned status code: {result.HttpStatusCode} - {result.HttpErrorReason}.");
                    }

                    return new Token {AccessToken = result.AccessToken, IdentityToken = result.IdentityToken, RefreshToken = result.RefreshToken};
                });
        }

        private static PolicyWrap CreatePolicies()
        {
            // Retry wraps the breaker: three retries after waits of 2^attempt seconds (2, 4, then
            // 8), which gives at most four attempts per call.
            var retry = Policy.Handle<HttpRequestException>()
                .WaitAndRetry(3, retryAttempt => TimeSpan.FromSeconds(Math.Pow(2, retryAttempt)));

            // Opens after 10 consecutive HttpRequestExceptions and rejects calls for 30 seconds.
            // Its rejection is not an HttpRequestException, so the retry does not repeat it.
            var circuitBreaker = Policy.Handle<HttpRequestException>()
                .CircuitBreaker(10, TimeSpan.FromSeconds(30));

            return retry.Wrap(circuitBreaker);
        }
    }
}
