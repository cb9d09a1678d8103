/*
 * Token values returned by the token service; ClientTokenFactory renews them in place.
 */
namespace Valdenex.Common.HttpClient.Entites
{
    public class Token
    {
        public string AccessToken { get; set; }

        public string IdentityToken { get; set; }

        public string RefreshToken { get; set; }
    }
}
