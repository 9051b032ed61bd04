/*
 * Plain data shape for a user record, sent by CreateUserAsync and returned by
 * GetUserByAuth0IdAsync.
 */
namespace FennoNex.Services.TrebleApp;

public class UserDto
{
	public Guid Id { get; set; }
	public string? Auth0Id { get; set; }
	public string? Email { get; set; }
	public string? FirstName { get; set; }
	public string? LastName { get; set; }
	public string? Phone { get; set; }
}
