// Stand-in for Auth0.OidcClient (not served here): Auth0's client for desktop apps, handing on to
// Duende.IdentityModel.OidcClient for the authorization-code flow against the authority at Domain.
using Duende.IdentityModel.Client;
using Duende.IdentityModel.OidcClient;
using Duende.IdentityModel.OidcClient.Browser;
using Duende.IdentityModel.OidcClient.Results;

namespace Auth0.OidcClient;

public class Auth0ClientOptions
{
  /// <summary>A host name (https) or, for a local authority, a full http URL.</summary>
  public string Domain { get; set; } = "";
  public string ClientId { get; set; } = "";
  public IBrowser? Browser { get; set; }
  public string RedirectUri { get; set; } = "";
  public string PostLogoutRedirectUri { get; set; } = "";
  public string Scope { get; set; } = "openid profile";
}

public class Auth0Client
{
  readonly Auth0ClientOptions _options;
  readonly string _authority;
  readonly Duende.IdentityModel.OidcClient.OidcClient _client;

  public Auth0Client(Auth0ClientOptions options)
  {
    _options = options;
    _authority = options.Domain.StartsWith("http", StringComparison.OrdinalIgnoreCase) ? options.Domain.TrimEnd('/') : "https://" + options.Domain;
    _client = new Duende.IdentityModel.OidcClient.OidcClient(new OidcClientOptions
    {
      Authority = _authority,
      ClientId = options.ClientId,
      Scope = options.Scope,
      RedirectUri = options.RedirectUri,
      PostLogoutRedirectUri = options.PostLogoutRedirectUri,
      Browser = options.Browser,
      LoadProfile = false,
      Policy = new Policy { Discovery = new DiscoveryPolicy { RequireHttps = !_authority.StartsWith("http://"), RequireKeySet = false } }
    });
  }

  /// <summary>Signs in through the browser; extra parameters (such as the audience) go to the authorize request.</summary>
  public Task<LoginResult> LoginAsync(object? extraParameters = null, CancellationToken cancellationToken = default) =>
    _client.LoginAsync(new LoginRequest
    {
      FrontChannelExtraParameters = extraParameters is IEnumerable<KeyValuePair<string, string>> pairs ? new Parameters(pairs) : new Parameters()
    }, cancellationToken);

  public Task<RefreshTokenResult> RefreshTokenAsync(string refreshToken, CancellationToken cancellationToken = default) =>
    _client.RefreshTokenAsync(refreshToken, cancellationToken: cancellationToken);

  /// <summary>Opens the authority's logout page, which returns the browser to PostLogoutRedirectUri.</summary>
  public async Task<BrowserResultType> LogoutAsync(bool federated = false, CancellationToken cancellationToken = default)
  {
    var startUrl = $"{_authority}/v2/logout?client_id={Uri.EscapeDataString(_options.ClientId)}&returnTo={Uri.EscapeDataString(_options.PostLogoutRedirectUri)}";
    var result = await _options.Browser!.InvokeAsync(new BrowserOptions(startUrl, _options.PostLogoutRedirectUri), cancellationToken);
    return result.ResultType;
  }
}
