using System;
using System.Net.Http;
using System.Threading;
using Valdenex.Common.HttpClient.Entites;
using Valdenex.Common.HttpClient.Interface;

namespace Valdenex.Common.HttpClient
{
    /// <summary>
    /// Wraps a caller-supplied token source; the bool passed to it is true when a fresh token is
    /// wanted and false for the first fetch.
    /// </summary>
    public class BearerTokenFactory : IClientTokenFactory
    {
        private readonly Func<bool, string> m_TokenSource;
        protected Token m_Token;
        protected object m_Lock = new object();

        public BearerTokenFactory(Func<bool, string> tokenSource)
        {
            m_TokenSource = tokenSource;
        }

        public virtual Token GetToken(ClientAuthentication clientAuthentication, CancellationToken cancellationToken)
        {
            // Only the first call asks the source; later calls return the same Token until
            // RenewToken replaces it. The lock is RenewToken's, so a renewed token is not
            // overwritten by a first fetch.
            lock (m_Lock)
            {
                if (m_Token == null)
                {
                    m_Token = new Token
                    {
                        AccessToken = m_TokenSource(false),
                    };
                }

                return m_Token;
            }
        }

        /// <summary>
        /// Replaces the token under a lock so concurrent renewals call the source one at a time.
        /// </summary>
        public virtual Token RenewToken(ClientAuthentication clientAuthentication, CancellationToken cancellationToken)
        {
            // try to acquire lock for 5 secs, otherwise give up and return current m_Token
            var lockTaken = Monitor.TryEnter(m_Lock, TimeSpan.FromSeconds(5));

            if (!lockTaken)
            {
                // Timed out waiting on another renewal; the token returned here may be the one
                // being replaced.
                return m_Token;
            }

            try
            {
                m_Token = new Token
                {
                    AccessToken = m_TokenSource(true),
                };

                return m_Token;
            }
            finally
            {
                Monitor.Exit(m_Lock);
            }
        }

        /// <summary>
        /// The message invoker is not needed because the token comes from the delegate, not from an
        /// HTTP call.
        /// </summary>
        public Token GetToken(HttpMessageInvoker httpMessageInvoker, ClientAuthentication clientAuthentication, CancellationToken cancellationToken)
        {
            return GetToken(clientAuthentication, cancellationToken);
        }

        public Token RenewToken(HttpMessageInvoker httpMessageInvoker, ClientAuthentication clientAuthentication, CancellationToken cancellationToken)
        {
            return RenewToken(clientAuthentication, cancellationToken);
        }
    }
}
