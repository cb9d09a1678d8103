/*
 * Command-line example that gets a client-credentials token and calls the echo endpoint with it.
 * The factory builds a client for the server with one retry, and a token factory whose token
 * service lives at the same server URL. The typed GET deserialises the JSON answer into
 * EchoAnswer. Exit codes are 0 on success, 1 on any failure and 2 on wrong arguments.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Valdenex.Common.HttpClient;
using Valdenex.Common.HttpClient.Config;
using Valdenex.Common.HttpClient.Entites;

namespace ApiClientExample
{
    /// <summary>
    /// Calls a protected API with a token from the token service:
    /// ApiClientExample SERVER_URL CLIENT_ID CLIENT_SECRET TEXT
    /// </summary>
    public static class Program
    {
        public static async Task<int> Main(string[] args)
        {
            if (args.Length != 4)
            {
                Console.Error.WriteLine("usage: ApiClientExample SERVER_URL CLIENT_ID CLIENT_SECRET TEXT");
                return 2;
            }
            // Trailing slashes are trimmed so that adding one gives the base address exactly one;
            // without a trailing slash, a relative path would replace the last path segment
            // instead of being appended.
            var serverUrl = args[0].TrimEnd('/');
            try
            {
                using (var factory = new ApiHttpClientFactory())
                {
                    var client = factory.GetClient(new Uri(serverUrl + "/"), new ApiHttpClientPolicy { MaxRetries = 1 },
                        new ClientTokenFactory(new SecureTokenServiceConfiguration(serverUrl)),
                        new ClientAuthentication { ClientId = args[1], ClientSecret = args[2] });
                    var answer = await client.GetAsync<EchoAnswer>($"api/echo?text={Uri.EscapeDataString(args[3])}", CancellationToken.None);
                    Console.WriteLine($"{answer.Client}: {answer.Text}");
                    return 0;
                }
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex.Message);
                return 1;
            }
        }
    }

    public class EchoAnswer
    {
        public string Text { get; set; }

        public string Client { get; set; }
    }
}
