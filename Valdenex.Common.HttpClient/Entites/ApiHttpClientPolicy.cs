/*
 * Settings for an API client's retries, request timeout and circuit breaker. The defaults are 3
 * retries, 30 seconds, 10 failing calls and 30 seconds. RetryOnStatusCodes stays null unless it is
 * set.
 */
using System.Collections.Generic;
using System.Net;

namespace Valdenex.Common.HttpClient.Entites
{
    public class ApiHttpClientPolicy
    {
        public int MaxRetries { get; set; } = 3;

        public int TimeoutInSeconds { get; set; } = 30;

        public List<HttpStatusCode> RetryOnStatusCodes { get; set; }

        public int CircuitBreakerMaxTimeoutSeconds { get; set; } = 30;

        public int CircuitBreakerMaxFailingCalls { get; set; } = 10;

        public bool EnableCircuitBreaker { get; set; } = true;
    }
}
