/*
 * Tests for the API client factory and its clients, each run against a ServerHandler that records
 * every request. They cover client reuse per base address, typed calls with content rebuilt for
 * each attempt, and which answers are retried and how often. They also cover bearer-token renewal
 * on 401, tokens fixed per call under concurrency, cancellation during the retry wait, and the
 * circuit breaker.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Polly.CircuitBreaker;
using Valdenex.Common.HttpClient.Entites;
using Xunit;

namespace Valdenex.Common.HttpClient.Tests
{
    public class ApiHttpClientTests
    {
        private static readonly Uri BASE_ADDRESS = new Uri("http://api.test/");

        public class Answer
        {
            public string Text { get; set; }
        }

        private static HttpResponseMessage Json(HttpStatusCode statusCode, string json)
        {
            return new HttpResponseMessage(statusCode) { Content = new StringContent(json) };
        }

        [Fact]
        public void Factory_HandsBackOneClientPerBaseAddress_WithItsDefaultHeaders()
        {
            using (var factory = new ApiHttpClientFactory())
            {
                var headers = new Dictionary<string, IEnumerable<string>> { { "X-Customer", new[] { "1234" } } };
                // The handler's answer function returns null but is never called, since no request
                // is sent here.
                var first = factory.GetClient(BASE_ADDRESS, new ServerHandler((r, b) => null), new ApiHttpClientPolicy(), headers);

                // Asking again for the same address returns the first client even without handler
                // or headers, so those arguments only count on the first call.
                Assert.Same(first, factory.GetClient(BASE_ADDRESS, new ApiHttpClientPolicy()));
                Assert.NotSame(first, factory.GetClient(new Uri("http://other.test/"), new ApiHttpClientPolicy()));
                Assert.Equal(new[] { "1234" }, first.DefaultRequestHeaders["X-Customer"]);
            }
        }

        [Fact]
        public async Task TypedCalls_DeserializeTheBody_AndCreateTheContentOnEachAttempt()
        {
            // A POST with body first gets 503 and any other request gets an echo of method and
            // body, so the POST only succeeds on its retry.
            var server = new ServerHandler((request, body) => request.Method == HttpMethod.Post && body == "first"
                ? new HttpResponseMessage(HttpStatusCode.ServiceUnavailable)
                : Json(HttpStatusCode.OK, $"{{\"Text\":\"{request.Method} {body}\"}}"));
            var contents = new Queue<string>(new[] { "first", "second" });
            using (var factory = new ApiHttpClientFactory())
            {
                var client = factory.GetClient(BASE_ADDRESS, server, new ApiHttpClientPolicy { MaxRetries = 1 });

                // Each attempt calls the content factory again: the first attempt takes first and
                // is refused, and the retry takes second, giving POST second.
                var posted = await client.PostAsync<Answer>("items", () => new StringContent(contents.Dequeue()), CancellationToken.None);
                var got = await client.GetAsync<Answer>("items/1", CancellationToken.None);

                Assert.Equal("POST second", posted.Text);
                // A GET carries no content, so the recorded body is null and the echo ends in a
                // space.
                Assert.Equal("GET ", got.Text);
                // The relative path is appended to the base address because the base ends with a
                // slash.
                Assert.Equal("http://api.test/items/1", server.Requests.Last().RequestUri.ToString());
            }
        }

        /// <summary>
        /// 500 is retried without being listed, so with two retries it is sent three times; 408 is
        /// also retried unlisted; 404 is retried as a listed code; a listed success code such as
        /// 202 and an unlisted 409 are each sent once.
        /// </summary>
        [Theory]
        [InlineData(HttpStatusCode.InternalServerError, 2, 3)]
        [InlineData(HttpStatusCode.RequestTimeout, 1, 2)]
        [InlineData(HttpStatusCode.NotFound, 1, 2)]
        [InlineData(HttpStatusCode.Accepted, 1, 1)]
        [InlineData(HttpStatusCode.Conflict, 1, 1)]
        public async Task FailingAnswers_AreRetriedUpToMaxRetries_WhenTransientOrListed(HttpStatusCode statusCode, int maxRetries, int expectedSends)
        {
            var server = new ServerHandler((request, body) => new HttpResponseMessage(statusCode));
            var policy = new ApiHttpClientPolicy
            {
                MaxRetries = maxRetries,
                RetryOnStatusCodes = new List<HttpStatusCode> { HttpStatusCode.NotFound, HttpStatusCode.Accepted }
            };
            using (var factory = new ApiHttpClientFactory())
            {
                var client = factory.GetClient(BASE_ADDRESS, server, policy);

                // Passing false makes the call hand back the failing answer instead of throwing,
                // so its status can be checked.
                var response = await client.GetAsync("items", false, CancellationToken.None);

                Assert.Equal(statusCode, response.StatusCode);
                Assert.Equal(expectedSends, server.Requests.Count);
            }
        }

        [Fact]
        public async Task ThrownFailures_AreRetried_AndEnsureSuccessThrowsOnAFailingAnswer()
        {
            var failures = 1;
            var server = new ServerHandler((request, body) =>
            {
                // Only the first send throws; the request is recorded before the answer function
                // runs, so it is still counted.
                if (failures-- > 0) throw new HttpRequestException("connection refused");
                return new HttpResponseMessage(HttpStatusCode.Conflict);
            });
            using (var factory = new ApiHttpClientFactory())
            {
                var client = factory.GetClient(BASE_ADDRESS, server, new ApiHttpClientPolicy { MaxRetries = 1 });

                // The retry gets 409, which is not retried, and the delete throws because the
                // answer is not a success.
                await Assert.ThrowsAsync<HttpRequestException>(() => client.DeleteAsync("items/1", CancellationToken.None));
                Assert.Equal(2, server.Requests.Count);
            }
        }

        [Fact]
        public async Task Unauthorized_RenewsTheTokenAndResends_UntilTwoRenewalsAreUsed()
        {
            var renewals = 0;
            // Gives first until a renewal is asked for, then renewed-1, renewed-2 and so on.
            var tokenFactory = new BearerTokenFactory(renew => renew ? $"renewed-{++renewals}" : "first");
            var acceptedToken = "renewed-1";
            var server = new ServerHandler((request, body) => request.Headers.Authorization?.Parameter == acceptedToken
                ? new HttpResponseMessage(HttpStatusCode.OK)
                : new HttpResponseMessage(HttpStatusCode.Unauthorized));
            using (var factory = new ApiHttpClientFactory())
            {
                var client = factory.GetClient(BASE_ADDRESS, server, new ApiHttpClientPolicy(), tokenFactory, new ClientAuthentication());

                // The first send with first gets 401; one renewal gives renewed-1, which is
                // accepted.
                var accepted = await client.PutAsync("items/1", () => new StringContent("{}"), CancellationToken.None);
                Assert.Equal(HttpStatusCode.OK, accepted.StatusCode);
                Assert.Equal(new[] { "first", "renewed-1" }, server.Requests.Select(r => r.Headers.Authorization.Parameter));

                acceptedToken = null;
                // The next call starts from the kept token renewed-1; every answer is now 401, and
                // after two renewals the third 401 is returned as it is.
                var refused = await client.SendAsync(() => new HttpRequestMessage(HttpMethod.Get, "items/1"), false, CancellationToken.None);
                Assert.Equal(HttpStatusCode.Unauthorized, refused.StatusCode);
                Assert.Equal(new[] { "renewed-1", "renewed-2", "renewed-3" }, server.Requests.Skip(2).Select(r => r.Headers.Authorization.Parameter));
            }
        }

        [Fact]
        public async Task ConcurrentCalls_EachSendTheirOwnToken()
        {
            var tokenFactory = new BearerTokenFactory(renew => renew ? "renewed" : "first");
            var server = new ServerHandler((request, body) => new HttpResponseMessage(HttpStatusCode.OK));
            using (var factory = new ApiHttpClientFactory())
            {
                var client = factory.GetClient(BASE_ADDRESS, server, new ApiHttpClientPolicy(), tokenFactory, new ClientAuthentication());
                Task<HttpResponseMessage> second = null;

                // The second call renews the token and is sent while the first still builds its content.
                await client.PostAsync("first", () =>
                {
                    // Renewal and the second call happen while the first call builds its content,
                    // after the first call has already taken first as its token.
                    tokenFactory.RenewToken(null, CancellationToken.None);
                    second = client.PostAsync("second", () => new StringContent("b"), CancellationToken.None);
                    return new StringContent("a");
                }, CancellationToken.None);
                await second;

                // The second request is recorded first and carries the renewed token, while the
                // first keeps the token it took, so the renewal does not change a call already
                // under way; Bodies and Requests line up by index.
                Assert.Equal(new[] { "b renewed", "a first" }, server.Requests.Select((r, i) => $"{server.Bodies[i]} {r.Headers.Authorization.Parameter}"));
            }
        }

        [Fact]
        public async Task CallersCancellation_EndsTheWaitBeforeARetry()
        {
            using (var cancellation = new CancellationTokenSource())
            using (var factory = new ApiHttpClientFactory())
            {
                var server = new ServerHandler((request, body) =>
                {
                    // Cancels while the client waits before retrying the 503.
                    cancellation.CancelAfter(200);
                    return new HttpResponseMessage(HttpStatusCode.ServiceUnavailable);
                });
                var client = factory.GetClient(BASE_ADDRESS, server, new ApiHttpClientPolicy { MaxRetries = 1 });
                var watch = Stopwatch.StartNew();

                await Assert.ThrowsAnyAsync<OperationCanceledException>(() => client.GetAsync("items", cancellation.Token));

                // The wait before the first retry is two seconds.
                Assert.InRange(watch.Elapsed, TimeSpan.Zero, TimeSpan.FromSeconds(1));
                // The retry was never sent.
                Assert.Single(server.Requests);
            }
        }

        [Fact]
        public async Task CircuitBreaker_OpensAfterTheConfiguredThrownFailures()
        {
            var server = new ServerHandler((request, body) => throw new HttpRequestException("connection refused"));
            // With no retries each call is one send, and two thrown failures open the breaker.
            var policy = new ApiHttpClientPolicy { MaxRetries = 0, CircuitBreakerMaxFailingCalls = 2 };
            using (var factory = new ApiHttpClientFactory())
            {
                var client = factory.GetClient(BASE_ADDRESS, server, policy);

                await Assert.ThrowsAsync<HttpRequestException>(() => client.GetAsync("items", CancellationToken.None));
                await Assert.ThrowsAsync<HttpRequestException>(() => client.GetAsync("items", CancellationToken.None));
                // The third call is refused by the open breaker without reaching the server.
                await Assert.ThrowsAsync<BrokenCircuitException>(() => client.GetAsync("items", CancellationToken.None));
                Assert.Equal(2, server.Requests.Count);
            }
        }
    }
}
