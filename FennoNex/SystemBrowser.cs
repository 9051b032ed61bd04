/*
 * Opens a login or logout URL in the system's default browser and catches the redirect with a
 * local HTTP listener bound to the end URL, acting as the OIDC client's browser. InvokeAsync
 * starts the listener, launches the browser, waits for one incoming request, and classifies it. It
 * then answers with a page that forwards the browser to a completion page and stops listening. The
 * listener and process are kept in fields so a later call can abort a leftover listener and the
 * finally block can clean up.
 */
using System.Diagnostics;
using Duende.IdentityModel.OidcClient.Browser;
using Microsoft.Extensions.Logging;
using System.Net;
using System.Text;

namespace FennoNex;

internal class SystemBrowser : IBrowser
{
  private HttpListener? httpListener;

  private Process? browserProcess;

  private readonly ILogger<SystemBrowser> logger;

  public SystemBrowser(ILogger<SystemBrowser> logger)
  {
    this.logger = logger;
  }

  void StartSystemBrowser(string startUrl)
  {
    browserProcess = Process.Start(new ProcessStartInfo(startUrl) { UseShellExecute = true });
  }

  public async Task<BrowserResult> InvokeAsync(BrowserOptions options, CancellationToken cancellationToken = default)
  {
    try
    {
      BrowserResult result = new();

      // Aborts a listener left over from an earlier call, so its prefix is freed before a new
      // listener registers the same end URL.
      httpListener?.Abort();

      using (httpListener = new HttpListener())
      {
        var url = options.EndUrl;

        // Logout is detected by substring on the start URL; this flag changes both how the
        // callback is judged and which completion page is shown.
        var isLogout = options.StartUrl.Contains("/logout");

        // HttpListener prefixes must end with a slash, so a bare end URL gets one appended here.
        if (!url.EndsWith("/")) url += "/";

        httpListener.Prefixes.Add(url);
        httpListener.Start();

        // The listener is started before the browser opens, so a fast redirect cannot arrive
        // before anything is listening.
        StartSystemBrowser(options.StartUrl);

        // Aborting the listener on cancellation makes the pending GetContextAsync fail, so
        // cancellation ends in one of the catches below instead of waiting forever.
        using (var cancellationRegistration = cancellationToken.Register(() =>
        {
          httpListener?.Abort();
        }))
        {
          HttpListenerContext context;
          try
          {
            // Only the first request to reach the prefix is handled; the listener is stopped
            // afterwards.
            context = await httpListener.GetContextAsync();
          }
          catch (HttpListenerException ex)
          {
            logger.LogWarning(ex, "HttpListenerException occurred while waiting for response.");
            // A listener failure, including one caused by cancellation, is returned as an error
            // result rather than thrown.
            result.ResultType = BrowserResultType.UnknownError;
            return result;
          }
          catch (Exception ex)
          {
            logger.LogError(ex, "Unexpected exception occurred while waiting for response.");
            throw;
          }

          // The full callback URL, query included, is handed back so the OIDC client can parse the
          // code and state itself.
          result.Response = context.Request.Url?.AbsoluteUri;
          // A login callback counts as successful only when it carries a code parameter; error
          // callbacks fall through to UnknownError.
          if (context.Request.QueryString.Get("code") != null)
          {
            result.ResultType = BrowserResultType.Success;
          }
          else if (isLogout &&
                   string.Equals(
                     context.Request.Url?.AbsoluteUri.TrimEnd('/'),
                     options.EndUrl.TrimEnd('/'),
                     StringComparison.OrdinalIgnoreCase))
          {
            // Logout callbacks carry no code, so success means the request URL equals the end URL,
            // ignoring case and a trailing slash.
            result.ResultType = BrowserResultType.Success;
          }
          else
          {
            result.ResultType = BrowserResultType.UnknownError;
          }

          var redirectUrl = isLogout
            ? "https://portal.example/logout-completed"
            : "https://portal.example/login-completed";

          // A zero-delay meta refresh forwards the browser at once; doubled braces emit literal
          // CSS braces inside the interpolated string.
          var responseHtml = $@"
                            <!DOCTYPE html>
                            <html lang=""en"">
                            <head>
                                <meta charset=""UTF-8"">
                                <meta http-equiv=""refresh"" content=""0; url={redirectUrl}"" />
                                <title>Redirecting...</title>
                                <style>
                                    body {{
                                        background-color: #1F1F1F;
                                        color: #FFFFFF;
                                        font-family: -apple-system, BlinkMacSystemFont, 'Segoe UI', Roboto, 'Helvetica Neue', sans-serif;
                                        text-align: center;
                                        padding: 60px;
                                    }}

                                    a {{
                                        color: #4DA1FF;
                                        text-decoration: none;
                                    }}

                                    a:hover {{
                                        text-decoration: underline;
                                    }}
                                </style>
                            </head>
                            <body>
                                <p>Redirecting you... If you're not redirected automatically, 
                                   <a href=""{redirectUrl}"">click here</a>.</p>
                            </body>
                            </html>";

          var buffer = Encoding.UTF8.GetBytes(responseHtml);
          // The content length is set before the body is written.
          context.Response.ContentLength64 = buffer.Length;
          context.Response.ContentType = "text/html";

          await context.Response.OutputStream.WriteAsync(buffer, 0, buffer.Length, cancellationToken);
          context.Response.OutputStream.Close();
          context.Response.Close();
          httpListener.Stop();
        }
      }

      return result;
    }
    catch (Exception ex)
    {
      logger.LogError(ex, "Exception occurred in InvokeAsync.");
      throw;
    }
    finally
    {
      // If an exception escaped while the listener was still running, it is aborted here; Close on
      // the process only releases its handle and leaves the browser open.
      if (httpListener?.IsListening ?? false)
        httpListener.Abort();
      browserProcess?.Close();
    }
  }
}
