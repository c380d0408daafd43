/*
 * Carries a failed server response's status code and raw body, and reads the error field from a
 * JSON body on demand.
 */
using System.Text.Json;

namespace Fenlelix.Client
{
    /// <summary>서버 쪽 오류 (401·400·409·404·413·5xx).</summary>
    public sealed class FenlelixApiException(int statusCode, string body)
        : Exception($"went wrong ({statusCode}). {body}")
    {
        public int StatusCode { get; } = statusCode;
        public string Body { get; } = body;

        /// <summary>표준 응답 <c>{ error, message }</c> 의 error — 없으면 빈 문자열.</summary>
        public string Error
        {
            get
            {
                // The body is parsed on each read; a body that is not valid JSON, or has no error
                // field, yields "" instead of an exception.
                try
                {
                    using var doc = JsonDocument.Parse(Body);

                    return doc.RootElement.TryGetProperty("error", out var error)
                        ? error.GetString() ?? ""
                        : "";
                }
                catch (JsonException)
                {
                    return "";
                }
            }
        }

        /// <summary>
        /// True for any 4xx status, such as 404 or 409; 5xx gives false.
        /// </summary>
        public bool IsClientError => StatusCode is >= 400 and < 500;
    }
}
