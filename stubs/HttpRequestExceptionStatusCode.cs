// Stand-in for HttpRequestException.StatusCode, which net48 lacks. EnsureSuccessStatusCode throws
// "Response status code does not indicate success: 404 (Not Found).", so the code is read from that
// message; any other HttpRequestException has none.
using System.Net;
using System.Text.RegularExpressions;

namespace System.Net.Http;

internal static class HttpRequestExceptionStatusCodeExtensions
{
    extension(HttpRequestException exception)
    {
        public HttpStatusCode? StatusCode
        {
            get
            {
                var match = Regex.Match(exception.Message, @"success: (\d{3})\b");
                return match.Success ? (HttpStatusCode)int.Parse(match.Groups[1].Value) : null;
            }
        }
    }
}
