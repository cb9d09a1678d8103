/*
 * Client-credentials details; ClientTokenFactory keys its token cache on ClientId plus Scope.
 */
namespace Valdenex.Common.HttpClient.Entites
{
    public class ClientAuthentication
    {
        public string ClientId { get; set; }

        public string ClientSecret { get; set; }

        public string Scope { get; set; }
    }
}
