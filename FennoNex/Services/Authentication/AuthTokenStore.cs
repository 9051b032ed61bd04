using System.Text.Json;

namespace FennoNex.Services.Authentication;

/// <summary>
/// The tokens of a signed-in user as cached between sessions. Version tells the cache format; a
/// cache of another version is discarded.
/// </summary>
public class AuthTokenStore
{
    public string Version { get; set; } = "1.0";
    public string? AccessToken { get; set; }
    public string? RefreshToken { get; set; }
    public DateTimeOffset? AccessTokenExpiry { get; set; }

    /// <summary>
    /// A token counts as valid until its expiry; one without a known expiry is not valid.
    /// </summary>
    public bool IsAccessTokenValid() =>
        !string.IsNullOrWhiteSpace(AccessToken) && AccessTokenExpiry is { } expiry && expiry > DateTimeOffset.UtcNow;

    public bool IsRefreshTokenValid() => !string.IsNullOrWhiteSpace(RefreshToken);

    public string ToJson() => JsonSerializer.Serialize(this);

    public static AuthTokenStore? FromJson(string json) => JsonSerializer.Deserialize<AuthTokenStore>(json);
}

/// <summary>
/// Reads the claims of a JWT access token without validating it; the service does that.
/// </summary>
public class JwtTokenInfo
{
    private readonly System.IdentityModel.Tokens.Jwt.JwtSecurityToken _token;

    public JwtTokenInfo(string token)
    {
        _token = new System.IdentityModel.Tokens.Jwt.JwtSecurityTokenHandler().ReadJwtToken(token);
    }

    /// <summary>
    /// The exp claim, or null when the token has none.
    /// </summary>
    public DateTimeOffset? Expiry =>
        _token.Payload.Expiration is long exp ? DateTimeOffset.FromUnixTimeSeconds(exp) : null;
}
