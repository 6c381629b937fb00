using System.Net.Http;

namespace AltaDor.Core.Api;

internal static class ApiFailoverPolicy
{
    /// <summary>
    /// 404 is included so a host that no longer serves this API path moves on to the next endpoint;
    /// 521-524 are treated like the standard gateway errors.
    /// </summary>
    private static readonly HashSet<System.Net.HttpStatusCode> RetryableStatusCodes =
    [
        System.Net.HttpStatusCode.NotFound,
        System.Net.HttpStatusCode.RequestTimeout,
        (System.Net.HttpStatusCode)425,
        System.Net.HttpStatusCode.TooManyRequests,
        System.Net.HttpStatusCode.InternalServerError,
        System.Net.HttpStatusCode.BadGateway,
        System.Net.HttpStatusCode.ServiceUnavailable,
        System.Net.HttpStatusCode.GatewayTimeout,
        (System.Net.HttpStatusCode)521,
        (System.Net.HttpStatusCode)522,
        (System.Net.HttpStatusCode)523,
        (System.Net.HttpStatusCode)524
    ];

    public static bool ShouldFailover(System.Net.HttpStatusCode statusCode) =>
        RetryableStatusCodes.Contains(statusCode);

    /// <summary>
    /// OperationCanceledException is included because an HttpClient timeout surfaces that way;
    /// callers must still check their own token to tell it apart. An HttpRequestException that
    /// carries a status code fails over only for the statuses above.
    /// </summary>
    public static bool ShouldFailover(Exception exception) =>
        exception is HttpRequestException { StatusCode: { } statusCode }
            ? ShouldFailover(statusCode)
            : exception is HttpRequestException or IOException or TimeoutException or OperationCanceledException;
}
