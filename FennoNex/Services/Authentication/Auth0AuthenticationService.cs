/*
 * Handles interactive sign-in through the Auth0 OIDC client, keeps the resulting access and
 * refresh tokens in memory and in a per-user encrypted file, and hands out access tokens that are
 * refreshed once expired. The constructor reads configuration and loads any cached token.
 * LoginAsync runs the browser flow over a list of loopback ports and saves the tokens.
 * GetOrRefreshAccessTokenAsync returns the cached token or refreshes it under a semaphore, while
 * LogoutAsync and failed refreshes clear memory and delete the file. _authTokenStore is the shared
 * state, where null means signed out, and the port of the last successful login is reused for
 * logout and refresh so the client's redirect URIs stay the same.
 */
using System.IO;
using System.Collections.Generic;
using System.Security.Cryptography;
using Duende.IdentityModel.OidcClient;
using Duende.IdentityModel.OidcClient.Browser;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Auth0.OidcClient;
using Duende.IdentityModel.OidcClient.Results;

namespace FennoNex.Services.Authentication;

public class Auth0AuthenticationService : IAuthenticationService, IDisposable
{
    private Auth0Client? _auth0Client;
    /// <summary>
    /// Port the cached _auth0Client was built for; GetAuth0Client compares against it to decide
    /// whether to reuse that client.
    /// </summary>
    private int _auth0ClientPort;
    private readonly ILogger<Auth0AuthenticationService> _logger;
    private readonly IBrowser _browser;
    private readonly string TokenFilePath;
    private readonly string _auth0Audience;
    private readonly string _auth0Domain;
    private readonly string _auth0ClientId;
    private AuthTokenStore? _authTokenStore;
    /// <summary>
    /// True while either token is valid, so it can be true with an expired access token; callers
    /// still need GetOrRefreshAccessTokenAsync to obtain a usable one.
    /// </summary>
    public bool IsAuthenticated => _authTokenStore != null && (_authTokenStore.IsAccessTokenValid() || _authTokenStore.IsRefreshTokenValid());
    /// <summary>
    /// Count of one, so at most one refresh runs at a time.
    /// </summary>
    private readonly SemaphoreSlim _refreshSemaphore = new (1, 1);
    /// <summary>
    /// Port of the last successful login; it is not stored with the token, so every new instance
    /// starts back at 8888.
    /// </summary>
    private int _port = 8888;

    /// <summary>
    /// Ports tried in order for the OAuth login redirect, in case one is already taken.
    /// </summary>
    private readonly int[] portsToTry = { 8888, 49221, 50031, 51087, 52345, 53091, 54213, 55007, 60099 };

    /// <summary>
    /// Each of the three keys must be non-blank, otherwise InvalidOperationException is thrown
    /// before any token is loaded.
    /// </summary>
    public Auth0AuthenticationService(IBrowser browser, IConfiguration configuration, ILogger<Auth0AuthenticationService> logger)
    {
        _logger = logger;
        _browser = browser;
        if (string.IsNullOrWhiteSpace(configuration["AUTH0_AUDIENCE"]))
            throw new InvalidOperationException("Missing required configuration key: AUTH0_AUDIENCE");
        _auth0Audience = configuration["AUTH0_AUDIENCE"]!;

        if (string.IsNullOrWhiteSpace(configuration["AUTH0_DOMAIN"]))
            throw new InvalidOperationException("Missing required configuration key: AUTH0_DOMAIN");
        _auth0Domain = configuration["AUTH0_DOMAIN"]!;

        if (string.IsNullOrWhiteSpace(configuration["AUTH0_CLIENT_ID"]))
            throw new InvalidOperationException("Missing required configuration key: AUTH0_CLIENT_ID");
        _auth0ClientId = configuration["AUTH0_CLIENT_ID"]!;

        var environment = AssemblyUtil.GetEnvironmentName() ?? "";
        // Non-prod environment names are appended to the folder, e.g. "dev" gives
        // LocalApplicationData\FennoNexdev\token.dat; "prod" or no environment gives the plain
        // FennoNex folder.
        var envSuffix = environment == "prod" ? "" : environment;

        TokenFilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FennoNex" + envSuffix, "token.dat");
        // Must run after TokenFilePath is assigned, because LoadToken and DeleteToken both read
        // it.
        LoadToken();
    }
    public async Task<bool> LoginAsync()
    {
        _logger.LogInformation("{Method}: login flow starting", nameof(LoginAsync));

        Exception? lastException = null;
        // Only an exception moves on to the next port; an error result returned by the login flow
        // ends the loop at once and returns false.
        foreach (var port in portsToTry)
        {
            try
            {
                _logger.LogDebug("{Method}: trying port {Port}", nameof(LoginAsync), port);

                // A port different from the cached one builds a new client, so the redirect URIs
                // always point at the port being tried.
                var client = GetAuth0Client(port);
                // The audience is sent as an extra parameter on the authorize request.
                var extra = new Dictionary<string, string> { { "audience", _auth0Audience } };
                var result = await client.LoginAsync(extra);

                if (!result.IsError)
                {
                    // Replaces any previous store; the expiry is read from the access token itself
                    // rather than from the result.
                    _authTokenStore = new AuthTokenStore
                    {
                        AccessToken = result.AccessToken,
                        RefreshToken = result.RefreshToken,
                        AccessTokenExpiry = ParseTokenExpiry(result.AccessToken),
                    };
                    SaveTokenStore(_authTokenStore);
                    // Remembered so LogoutAsync and RefreshTokenAsync build a client with the same
                    // redirect URIs as the login.
                    _port = port;
                    _logger.LogInformation("{Method}: login succeeded on port {Port}, token expires {Expiry}",
                        nameof(LoginAsync), port, _authTokenStore.AccessTokenExpiry);
                    return true;
                }

                _logger.LogError("{Method}: authentication failed — Error={Error}, Description={ErrorDescription}",
                    nameof(LoginAsync), result.Error, result.ErrorDescription);
                // An error result clears both the in-memory store and the file, leaving the
                // service signed out.
                _authTokenStore = null;
                DeleteToken();
                return false;
            }
            catch (Exception ex)
            {
                lastException = ex;
                _logger.LogWarning(ex, "{Method}: port {Port} failed", nameof(LoginAsync), port);
                continue;
            }
        }

        // lastException holds only the final port's exception; earlier ones were already logged as
        // warnings.
        _logger.LogError(lastException, "{Method}: login failed on all ports", nameof(LoginAsync));
        _authTokenStore = null;
        DeleteToken();
        return false;
    }

    public async Task LogoutAsync()
    {
        _logger.LogInformation("{Method}: logout starting", nameof(LogoutAsync));

        try
        {
            // Uses _port, so after a restart with no new login this is the 8888 client.
            var client = GetAuth0Client(_port);
            await client.LogoutAsync();
            _logger.LogInformation("{Method}: logout completed", nameof(LogoutAsync));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "{Method}: exception during logout — continuing", nameof(LogoutAsync));
        }

        // Local state is cleared even when the remote logout threw.
        _authTokenStore = null;
        DeleteToken();
    }

    private Auth0Client GetAuth0Client(int port)
    {
        // Reuse happens only for the same port; otherwise the previous client is dropped and
        // rebuilt.
        if (_auth0Client != null && _auth0ClientPort == port)
            return _auth0Client;

        _auth0Client = null;
        var options = new Auth0ClientOptions
        {
            Domain = _auth0Domain,
            ClientId = _auth0ClientId,
            Browser = _browser,
            RedirectUri = $"http://localhost:{port}",
            PostLogoutRedirectUri = $"http://localhost:{port}/logout",
            Scope = "openid profile offline_access email"
        };

        _auth0Client = new Auth0Client(options);
        _auth0ClientPort = port;
        return _auth0Client;
    }

    /// <summary>
    /// Returns a valid access token, refreshing via the Auth0 refresh-token sub-flow if needed.
    /// Returns null only when both the access token and refresh token are unusable.
    /// </summary>
    public async Task<string?> GetOrRefreshAccessTokenAsync()
    {
        // Checks run in order: no store gives null, a valid access token is returned without
        // taking the lock, and an invalid refresh token clears all state.
        if (_authTokenStore == null)
        {
            _logger.LogDebug("{Method}: no token store, returning null", nameof(GetOrRefreshAccessTokenAsync));
            return null;
        }

        if (_authTokenStore.IsAccessTokenValid())
        {
            return _authTokenStore.AccessToken;
        }

        if (!_authTokenStore.IsRefreshTokenValid())
        {
            _logger.LogWarning("{Method}: refresh token missing or invalid, clearing auth state", nameof(GetOrRefreshAccessTokenAsync));
            ClearLocalAuthState();
            return null;
        }

        // Serialize refresh calls to prevent concurrent refresh with stale tokens
        await _refreshSemaphore.WaitAsync();
        try
        {
            // Double-check after acquiring lock: another thread may have refreshed while we waited
            if (_authTokenStore.IsAccessTokenValid())
            {
                return _authTokenStore.AccessToken;
            }

            _logger.LogInformation("{Method}: access token expired, starting refresh", nameof(GetOrRefreshAccessTokenAsync));

            // RefreshTokenAsync clears the state itself on failure, so a null result here leaves
            // _authTokenStore null and IsAuthenticated false.
            var accessToken = await RefreshTokenAsync();

            _logger.LogInformation("{Method}: token refresh {Result}", nameof(GetOrRefreshAccessTokenAsync), string.IsNullOrEmpty(accessToken) ? "failed" : "succeeded");
            return accessToken;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "{Method}: exception during token refresh", nameof(GetOrRefreshAccessTokenAsync));
            ClearLocalAuthState();
            return null;
        }
        finally
        {
            // Released in finally, so the lock is also freed on the early return from the
            // double-check.
            _refreshSemaphore.Release();
        }
    }

    private async Task<string?> RefreshTokenAsync()
    {
        // With no refresh token this returns null without clearing state.
        if (_authTokenStore?.RefreshToken == null)
            return null;

        try
        {
            var client = GetAuth0Client(_port);
            var result = await client.RefreshTokenAsync(_authTokenStore.RefreshToken);

            if (!result.IsError)
            {
                // Mutates the shared store in place, so callers reading _authTokenStore see the
                // new token immediately.
                _authTokenStore.AccessToken = result.AccessToken;
                _authTokenStore.AccessTokenExpiry = ParseTokenExpiry(result.AccessToken);

                // Update refresh token if Auth0 rotated it
                if (!string.IsNullOrEmpty(result.RefreshToken))
                    _authTokenStore.RefreshToken = result.RefreshToken;

                // Persisted after each successful refresh so a restart picks up the new expiry and
                // any rotated refresh token.
                SaveTokenStore(_authTokenStore);
                _logger.LogDebug("{Method}: refresh succeeded, new expiry={Expiry}", nameof(RefreshTokenAsync), _authTokenStore.AccessTokenExpiry);
                return _authTokenStore.AccessToken;
            }

            _logger.LogError("{Method}: token refresh failed — Error={Error}, Description={ErrorDescription}",
                nameof(RefreshTokenAsync), result.Error, result.ErrorDescription);
            ClearLocalAuthState();
            return null;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "{Method}: exception during token refresh", nameof(RefreshTokenAsync));
            ClearLocalAuthState();
            return null;
        }
    }

    private void SaveTokenStore(AuthTokenStore tokenStore)
    {
        try
        {
            var json = tokenStore.ToJson();
            // DPAPI with CurrentUser scope and no extra entropy: the file can only be decrypted
            // under the same Windows user account.
            var protectedBytes = ProtectedData.Protect(System.Text.Encoding.UTF8.GetBytes(json), null, DataProtectionScope.CurrentUser);
            var directory = Path.GetDirectoryName(TokenFilePath)
                ?? throw new InvalidOperationException("Cannot determine directory for token path");
            if (!Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }
            // Overwrites any existing file in full.
            File.WriteAllBytes(TokenFilePath, protectedBytes);
        }
        catch (Exception ex)
        {
            // Save failures are only logged; the in-memory tokens keep working for this session
            // but will not survive a restart.
            _logger.LogError(ex, "{Method}: failed to save token store", nameof(SaveTokenStore));
        }
    }

    private void LoadToken()
    {
        try
        {
            if (File.Exists(TokenFilePath))
            {
                var jsonBytes = ProtectedData.Unprotect(File.ReadAllBytes(TokenFilePath), null, DataProtectionScope.CurrentUser);

                var authTokenStore = AuthTokenStore.FromJson(System.Text.Encoding.UTF8.GetString(jsonBytes));
                // Only Version "1.0" is accepted; any other version, or a null result from
                // FromJson, falls through to deleting the file.
                if (authTokenStore != null && authTokenStore.Version == "1.0")
                {
                    _authTokenStore = authTokenStore;
                    _logger.LogInformation("{Method}: loaded cached token, AccessTokenValid={AccessValid}, RefreshTokenValid={RefreshValid}",
                        nameof(LoadToken), authTokenStore.IsAccessTokenValid(), authTokenStore.IsRefreshTokenValid());
                    return;
                }

                // Stale or unrecognized format — delete so it doesn't fail on every startup
                _logger.LogWarning("{Method}: unrecognized token format, deleting stale token", nameof(LoadToken));
                DeleteToken();
            }
            else
            {
                _logger.LogDebug("{Method}: no cached token file found", nameof(LoadToken));
            }
        }
        catch (Exception ex)
        {
            // Any failure reading, decrypting or parsing deletes the file, so the next start
            // begins signed out instead of failing again.
            _logger.LogError(ex, "{Method}: failed to load token", nameof(LoadToken));
            DeleteToken();
        }
    }

    private void DeleteToken()
    {
        try
        {
            if (File.Exists(TokenFilePath))
            {
                File.Delete(TokenFilePath);
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "{Method}: failed to delete token file", nameof(DeleteToken));
        }
    }

    /// <summary>
    /// A blank token yields a null expiry; otherwise the expiry is whatever JwtTokenInfo reports
    /// for it.
    /// </summary>
    private static DateTimeOffset? ParseTokenExpiry(string? token)
    {
        if (string.IsNullOrWhiteSpace(token))
            return null;
        return new JwtTokenInfo(token).Expiry;
    }

    /// <summary>
    /// Used wherever a token proves unusable, keeping memory and the file in step so a restart does
    /// not reload a dead token.
    /// </summary>
    private void ClearLocalAuthState()
    {
        _authTokenStore = null;
        DeleteToken();
    }

    /// <summary>
    /// Releases the refresh semaphore.
    /// </summary>
    public void Dispose()
    {
        _refreshSemaphore?.Dispose();
    }
}
