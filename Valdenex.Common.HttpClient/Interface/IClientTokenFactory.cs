/*
 * Contract for getting, or forcing renewal of, a token for given client credentials.
 * BearerTokenFactory ignores the invoker, while ClientTokenFactory sends through it.
 */
using System.Net.Http;
using System.Threading;
using Valdenex.Common.HttpClient.Entites;

namespace Valdenex.Common.HttpClient.Interface
{
    public interface IClientTokenFactory
    {
        Token GetToken(HttpMessageInvoker httpMessageInvoker, ClientAuthentication clientAuthentication, CancellationToken cancellationToken);

        Token RenewToken(HttpMessageInvoker httpMessageInvoker, ClientAuthentication clientAuthentication, CancellationToken cancellationToken);
    }
}
