/*
 * Tests the client-credentials token factory against a ServerHandler answering as the token
 * service. They check the form posted to the token endpoint, that tokens are cached per client and
 * scope, and that renewal updates the cached token object. They also check that a refused request
 * is retried before it throws.
 */
using System.Net;
using System.Net.Http;
using System.Threading;
using Valdenex.Common.HttpClient.Config;
using Valdenex.Common.HttpClient.Entites;
using Xunit;

namespace Valdenex.Common.HttpClient.Tests
{
    public class ClientTokenFactoryTests
    {
        private static readonly ClientAuthentication CLIENT = new ClientAuthentication { ClientId = "launcher", ClientSecret = "s3cret", Scope = "api" };

        [Fact]
        public void Tokens_ArePostedToTheTokenService_CachedPerClientAndScope_AndRenewedInPlace()
        {
            var issued = 0;
            // Each token request gets a new access token numbered in order, so the numbers show
            // how many requests reached the service.
            var server = new ServerHandler((request, body) => new HttpResponseMessage(HttpStatusCode.OK)
            {
                Content = new StringContent($"{{\"access_token\":\"token-{++issued}\",\"token_type\":\"Bearer\"}}")
            });
            var tokenFactory = new ClientTokenFactory(new SecureTokenServiceConfiguration("http://sts.test"));
            using (var invoker = new HttpMessageInvoker(server))
            {
                var token = tokenFactory.GetToken(invoker, CLIENT, CancellationToken.None);
                // The second call returns the cached object and makes no request, as token-2 below
                // shows.
                Assert.Same(token, tokenFactory.GetToken(invoker, CLIENT, CancellationToken.None));
                Assert.Equal("token-1", token.AccessToken);

                var request = server.Requests[0];
                Assert.Equal(HttpMethod.Post, request.Method);
                Assert.Equal("http://sts.test/connect/token", request.RequestUri.ToString());
                Assert.Equal("grant_type=client_credentials&scope=api&client_id=launcher&client_secret=s3cret", server.Bodies[0]);

                var otherScope = new ClientAuthentication { ClientId = "launcher", ClientSecret = "s3cret", Scope = "admin" };
                // A different scope misses the cache and fetches a new token.
                Assert.Equal("token-2", tokenFactory.GetToken(invoker, otherScope, CancellationToken.None).AccessToken);

                // Renewal returns the same cached object with its access token replaced, so anyone
                // holding it sees the new token.
                Assert.Same(token, tokenFactory.RenewToken(invoker, CLIENT, CancellationToken.None));
                Assert.Equal("token-3", token.AccessToken);
            }
        }

        [Fact]
        public void AnErrorAnswer_IsRetriedThenThrownAsHttpRequestException()
        {
            var server = new ServerHandler((request, body) => new HttpResponseMessage(HttpStatusCode.BadRequest)
            {
                Content = new StringContent("{\"error\":\"invalid_client\"}")
            });
            var tokenFactory = new ClientTokenFactory(new SecureTokenServiceConfiguration("http://sts.test"));
            using (var invoker = new HttpMessageInvoker(server))
            {
                Assert.Throws<HttpRequestException>(() => tokenFactory.GetToken(invoker, CLIENT, CancellationToken.None));
                // One send plus three retries before the error is thrown.
                Assert.Equal(4, server.Requests.Count);
            }
        }
    }
}
