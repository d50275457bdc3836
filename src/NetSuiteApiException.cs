/*
 * Exception carrying the HTTP status code and the raw response body.
 */
using System.Net;

namespace Elnonex.Netsuitepackage;

public sealed class NetSuiteApiException : Exception
{
    /// <summary>
    /// The message shows the status as number and name, e.g. "404 (NotFound)".
    /// </summary>
    public NetSuiteApiException(HttpStatusCode statusCode, string responseBody)
        : base($"NetSuite returned {(int)statusCode} ({statusCode}).")
    {
        StatusCode = statusCode;
        ResponseBody = responseBody;
    }

    public HttpStatusCode StatusCode { get; }

    public string ResponseBody { get; }
}
