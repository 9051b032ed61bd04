/*
 * Pairs an HTTP status with the raw response body and pulls a readable message from it. GetMessage
 * tries the JSON properties "message", "Message" and "title" in that order. It falls back to the
 * raw body only when parsing or reading fails and the body has at most 500 characters.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Text.Json;

namespace FennoNex.Services.TrebleApp
{
    /// <summary>
    /// Thrown when an API request responds with an unexpected status. Carries the response body
    /// so callers can show the server's own message instead of a bare status code.
    /// </summary>
    public class TrebleApiException : HttpRequestException
    {
        /// <summary>
        /// Hides the base class's StatusCode; the constructor passes the same value to both.
        /// </summary>
        public HttpStatusCode? StatusCode { get; }
        public string? ResponseBody { get; }

        public TrebleApiException(HttpStatusCode statusCode, string? responseBody, string? message = null, Exception? innerException = null)
            : base(message ?? $"API request failed with status code {(int)statusCode}", innerException, statusCode)
        {
            StatusCode = statusCode;
            ResponseBody = responseBody;
        }

        public string? GetMessage()
        {
            if (string.IsNullOrWhiteSpace(ResponseBody))
                return null;

            try
            {
                using var document = JsonDocument.Parse(ResponseBody);
                // A non-object root makes TryGetProperty throw, and a non-string value makes
                // GetString throw; both land in the catch below.
                if (document.RootElement.TryGetProperty("message", out var messageProperty))
                    return messageProperty.GetString();
                if (document.RootElement.TryGetProperty("Message", out var upperMessageProperty))
                    return upperMessageProperty.GetString();
                if (document.RootElement.TryGetProperty("title", out var titleProperty))
                    return titleProperty.GetString();
            }
            catch
            {
                if (ResponseBody.Length <= 500)
                    return ResponseBody;
            }

            // Valid JSON lacking all three properties yields null, even when the body is short.
            return null;
        }
    }
}
