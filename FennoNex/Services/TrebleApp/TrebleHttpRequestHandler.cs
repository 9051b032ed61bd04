using System.Net.Http;
using System.Net.Http.Headers;
using Microsoft.Extensions.Logging;
using FennoNex.Services.Authentication;

namespace FennoNex.Services.TrebleApp;

/// <summary>
/// Adds the signed-in user's bearer token to every request, except those marked with
/// <see cref="SkipAuthenticationOption"/>.
/// </summary>
public class TrebleHttpRequestHandler : DelegatingHandler
{
	public static readonly HttpRequestOptionsKey<bool> SkipAuthenticationOption = new("SkipAuthentication");

	private readonly IAuthenticationService _authService;
	private readonly ILogger<TrebleHttpRequestHandler>? _logger;

	public TrebleHttpRequestHandler(IAuthenticationService authService, ILogger<TrebleHttpRequestHandler>? logger)
	{
		_authService = authService;
		_logger = logger;
	}

	protected override async System.Threading.Tasks.Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
	{
		if (!request.Options.TryGetValue(SkipAuthenticationOption, out bool skip) || !skip)
		{
			// Without a token the request still goes out, and the service answers 401.
			var token = await _authService.GetOrRefreshAccessTokenAsync();
			if (token is null)
				_logger?.LogWarning("No access token for {Method} {Uri}", request.Method, request.RequestUri);
			else
				request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
		}
		return await base.SendAsync(request, cancellationToken);
	}
}
