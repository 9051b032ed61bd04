namespace FennoNex.Services.Authentication;

/// <summary>
/// The user's sign-in with the identity provider and the tokens it gives.
/// </summary>
public interface IAuthenticationService
{
	bool IsAuthenticated { get; }
	Task<bool> LoginAsync();
	Task LogoutAsync();
	Task<string?> GetOrRefreshAccessTokenAsync();
}
