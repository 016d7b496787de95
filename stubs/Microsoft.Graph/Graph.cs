// Stand-in for Microsoft.Graph (the served package lacks DelegateAuthenticationProvider): the Graph client and its
// authentication provider, called members only.
using System.Net.Http;
using System.Threading.Tasks;

namespace Microsoft.Graph
{
    /// <summary>Adds authentication to a request bound for Microsoft Graph.</summary>
    public interface IAuthenticationProvider
    {
        Task AuthenticateRequestAsync(HttpRequestMessage request);
    }

    public delegate Task AuthenticateRequestAsyncDelegate(HttpRequestMessage request);

    /// <summary>An authentication provider that hands each request to the given delegate (e.g. to set its bearer token).</summary>
    public class DelegateAuthenticationProvider : IAuthenticationProvider
    {
        public DelegateAuthenticationProvider(AuthenticateRequestAsyncDelegate authenticateRequestAsyncDelegate)
        {
            AuthenticateRequestAsyncDelegate = authenticateRequestAsyncDelegate;
        }

        public AuthenticateRequestAsyncDelegate AuthenticateRequestAsyncDelegate { get; set; }

        public Task AuthenticateRequestAsync(HttpRequestMessage request)
        {
            return AuthenticateRequestAsyncDelegate != null ? AuthenticateRequestAsyncDelegate(request) : Task.FromResult(0);
        }
    }

    /// <summary>The Microsoft Graph client: the service address and the provider that authenticates its requests.</summary>
    public class GraphServiceClient
    {
        public GraphServiceClient(IAuthenticationProvider authenticationProvider)
        {
            AuthenticationProvider = authenticationProvider;
        }

        public string BaseUrl { get; set; } = "https://graph.microsoft.com/v1.0";

        public IAuthenticationProvider AuthenticationProvider { get; set; }
    }
}
