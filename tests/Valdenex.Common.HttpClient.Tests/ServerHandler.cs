/*
 * Test message handler that records each request and its body as text, then answers through the
 * function given to it.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace Valdenex.Common.HttpClient.Tests
{
    /// <summary>
    /// Answers each request as the server would, through the given function, and keeps what was sent.
    /// </summary>
    public class ServerHandler : HttpMessageHandler
    {
        private readonly Func<HttpRequestMessage, string, HttpResponseMessage> m_Answer;

        public ServerHandler(Func<HttpRequestMessage, string, HttpResponseMessage> answer)
        {
            m_Answer = answer;
        }

        public List<HttpRequestMessage> Requests { get; } = new List<HttpRequestMessage>();

        public List<string> Bodies { get; } = new List<string>();

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // The body is read before taking the lock, since await is not allowed inside a lock
            // statement.
            var body = request.Content == null ? null : await request.Content.ReadAsStringAsync();
            // One lock keeps Requests and Bodies matched by index when calls run concurrently.
            lock (Requests)
            {
                // Recorded before answering, so a request whose answer throws is still counted.
                Requests.Add(request);
                Bodies.Add(body);
            }
            return m_Answer(request, body);
        }
    }
}
