/*
 * Holds the token service base address; ClientTokenFactory appends /connect/token to it.
 */
namespace Valdenex.Common.HttpClient.Config
{
    public class SecureTokenServiceConfiguration
    {
        public SecureTokenServiceConfiguration(string authority)
        {
            Authority = authority;
        }

        public string Authority { get; }
    }
}
