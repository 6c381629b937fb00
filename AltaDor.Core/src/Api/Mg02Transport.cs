using System.Net.Http.Headers;

namespace AltaDor.Core.Api;

/// <summary>
/// Sends one request to an API endpoint relative to the given base address, with the caller's client.
/// </summary>
public static class Mg02Transport
{
    public static Task<HttpResponseMessage> SendAsync(HttpClient client, Uri baseUri, HttpMethod method, string endpoint,
        string? serviceToken = null, byte[]? payload = null, CancellationToken cancellationToken = default)
    {
        var request = new HttpRequestMessage(method, new Uri(baseUri, endpoint));
        if (!string.IsNullOrWhiteSpace(serviceToken))
        {
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", serviceToken);
        }

        if (payload is not null)
        {
            request.Content = new ByteArrayContent(payload);
            request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
        }

        return client.SendAsync(request, cancellationToken);
    }
}
