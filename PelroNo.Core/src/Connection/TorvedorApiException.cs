using System.Net;

namespace PelroNo.Core.Connection;

/// <summary>
/// A non-success answer of the Torvedor server that the calling method does not map itself.
/// </summary>
public sealed class TorvedorApiException : Exception
{
    public TorvedorApiException(HttpStatusCode statusCode, string? errorCode = null, Exception? innerException = null)
        : base($"The server answered {(int)statusCode} {statusCode}{(errorCode is null ? string.Empty : " (" + errorCode + ")")}.", innerException)
    {
        StatusCode = statusCode;
    }

    /// <summary>The HTTP status of the answer.</summary>
    public HttpStatusCode StatusCode { get; }

    /// <summary>401 or 403: the device's credentials were refused, so the device was revoked.</summary>
    public bool IsUnauthorized => StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden;
}
