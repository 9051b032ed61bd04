// Stand-in server: the sign-in service. Its authorize page signs in the user named in the settings at
// once; its tokens are JWTs signed with a key made at start, which the service API checks.
using System.Collections.Concurrent;
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text;
using Microsoft.IdentityModel.Tokens;

namespace StandInServer;

public class SignIn(IConfiguration configuration)
{
  record PendingCode(string ClientId, string RedirectUri, string CodeChallenge, string? Nonce, string? Audience);

  readonly SymmetricSecurityKey _key = new(RandomNumberGenerator.GetBytes(32));
  readonly ConcurrentDictionary<string, PendingCode> _codes = new();
  readonly ConcurrentDictionary<string, string?> _refreshTokens = new();

  string Email => configuration["SignIn:Email"] ?? "user@example.com";
  bool EmailVerified => configuration.GetValue("SignIn:EmailVerified", true);
  int Lifetime => configuration.GetValue("SignIn:AccessTokenLifetimeSeconds", 3600);
  public string Subject => "auth0|" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Email)))[..24].ToLowerInvariant();

  public static string Authority(HttpContext context) => $"{context.Request.Scheme}://{context.Request.Host}";

  public IResult Discovery(HttpContext context)
  {
    var authority = Authority(context);
    return Results.Json(new Dictionary<string, object>
    {
      ["issuer"] = authority,
      ["authorization_endpoint"] = authority + "/authorize",
      ["token_endpoint"] = authority + "/oauth/token",
      ["end_session_endpoint"] = authority + "/v2/logout",
      ["jwks_uri"] = authority + "/.well-known/jwks.json",
      ["response_types_supported"] = new[] { "code" },
      ["code_challenge_methods_supported"] = new[] { "S256" },
    });
  }

  /// <summary>Signs the configured user in and sends the browser back with a code and the state.</summary>
  public IResult Authorize(HttpRequest request)
  {
    // The configured user is signed in at once, with no login page, and client_id, response_type
    // and scope go unchecked, where Auth0 would reject an unknown client.
    var q = request.Query;
    string? redirectUri = q["redirect_uri"], challenge = q["code_challenge"];
    if (string.IsNullOrEmpty(redirectUri) || string.IsNullOrEmpty(challenge) || q["code_challenge_method"] != "S256")
      return Results.BadRequest("redirect_uri and an S256 code_challenge are required");
    var code = Base64UrlEncoder.Encode(RandomNumberGenerator.GetBytes(24));
    _codes[code] = new PendingCode(q["client_id"].ToString(), redirectUri, challenge, q["nonce"], q["audience"]);
    var separator = redirectUri.Contains('?') ? "&" : "?";
    return Results.Redirect($"{redirectUri}{separator}code={code}&state={Uri.EscapeDataString(q["state"].ToString())}");
  }

  public async Task<IResult> Token(HttpRequest request)
  {
    var form = await request.ReadFormAsync();
    var authority = Authority(request.HttpContext);
    switch (form["grant_type"].ToString())
    {
      case "authorization_code":
        if (!_codes.TryRemove(form["code"].ToString(), out var pending))
          return Error("invalid_grant", "Unknown or used code");
        var verifierHash = Base64UrlEncoder.Encode(SHA256.HashData(Encoding.ASCII.GetBytes(form["code_verifier"].ToString())));
        if (verifierHash != pending.CodeChallenge || form["redirect_uri"] != pending.RedirectUri)
          return Error("invalid_grant", "The code verifier or redirect URI does not match");
        var refreshToken = Base64UrlEncoder.Encode(RandomNumberGenerator.GetBytes(32));
        _refreshTokens[refreshToken] = pending.Audience;
        return Results.Json(new Dictionary<string, object>
        {
          ["access_token"] = AccessToken(authority, pending.Audience),
          ["id_token"] = Jwt(authority, pending.ClientId, Lifetime, [new("nonce", pending.Nonce ?? "")]),
          ["refresh_token"] = refreshToken,
          ["token_type"] = "Bearer",
          ["expires_in"] = Lifetime,
        });
      case "refresh_token":
        if (!_refreshTokens.TryGetValue(form["refresh_token"].ToString(), out var audience))
          return Error("invalid_grant", "Unknown refresh token");
        return Results.Json(new Dictionary<string, object>
        {
          ["access_token"] = AccessToken(authority, audience),
          ["token_type"] = "Bearer",
          ["expires_in"] = Lifetime,
        });
      default:
        return Error("unsupported_grant_type", "Only authorization_code and refresh_token are supported");
    }
  }

  static IResult Error(string error, string description) =>
    Results.Json(new { error, error_description = description }, statusCode: 400);

  public IResult Logout(HttpRequest request)
  {
    // Any returnTo address is followed here; Auth0 redirects only to logout URLs allowed in the
    // application's settings.
    var returnTo = request.Query["returnTo"].ToString();
    return string.IsNullOrEmpty(returnTo) ? Results.Ok("Signed out") : Results.Redirect(returnTo);
  }

  string AccessToken(string authority, string? audience) => Jwt(authority, audience ?? "", Lifetime,
    [new("email", Email), new("email_verified", EmailVerified ? "true" : "false", ClaimValueTypes.Boolean)]);

  string Jwt(string issuer, string audience, int lifetimeSeconds, Claim[] claims)
  {
    // Tokens are signed with HS256 and a key made at start, so none survive a restart; Auth0 signs
    // with RS256 by default.
    var now = DateTime.UtcNow;
    var token = new JwtSecurityToken(issuer, audience, [new Claim("sub", Subject), .. claims], now, now.AddSeconds(lifetimeSeconds),
      new SigningCredentials(_key, SecurityAlgorithms.HmacSha256));
    return new JwtSecurityTokenHandler().WriteToken(token);
  }

  /// <summary>The subject of a bearer token that this service issued and that has not expired, else null.</summary>
  public string? Validate(string? authorization)
  {
    if (authorization is null || !authorization.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)) return null;
    try
    {
      var principal = new JwtSecurityTokenHandler { MapInboundClaims = false }.ValidateToken(authorization[7..], new TokenValidationParameters
      {
        IssuerSigningKey = _key,
        ValidateIssuer = false,
        ValidateAudience = false,
        ClockSkew = TimeSpan.Zero,
      }, out _);
      return principal.FindFirst("sub")?.Value;
    }
    catch (SecurityTokenException)
    {
      return null;
    }
    catch (ArgumentException)
    {
      return null;
    }
  }
}
