using System.Globalization;
using System.Net.Http.Headers;
using System.Text.Json;
using Hostpanel.Sdk.Plugins.Http;
using Hostpanel.Sdk.Plugins.Provisioning;

namespace Renrelia.Plugins.Gandi.Api;

/// <summary>The JSON HTTP boundary to the Gandi v5 API: the bearer token, the relative
/// address resolved against the endpoint's origin, and a bounded body read. A 429 or 5xx status and a
/// redirect raise <see cref="GandiApiException"/>; every other HTTP status is returned to the caller as a
/// reply for its own mapping.</summary>
internal sealed class GandiApiClient
{
    private const string TotalCountHeader = "Total-Count";

    private const string JsonMediaType = "application/json";

    private readonly IPanelTransport _transport;
    private readonly PluginHttp _http;
    private readonly GandiEndpoint _endpoint;
    private readonly GandiClientOptions _options;

    public GandiApiClient(IPanelTransport transport, PluginHttp http, GandiEndpoint endpoint, GandiClientOptions options)
    {
        ArgumentNullException.ThrowIfNull(transport);
        ArgumentNullException.ThrowIfNull(http);
        ArgumentNullException.ThrowIfNull(endpoint);
        ArgumentNullException.ThrowIfNull(options);
        _transport = transport;
        _http = http;
        _endpoint = endpoint;
        _options = options;
    }

    /// <summary>Sends <paramref name="request"/> once on a fresh client: a 429 or 5xx status, or a redirect other
    /// than 303, raises <see cref="GandiApiException"/>; any other reply returns to the caller with its
    /// bounded body and total count.</summary>
    public async Task<GandiReply> SendAsync(GandiCall call, GandiRequest request, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(call);
        ArgumentNullException.ThrowIfNull(request);
        var credentials = call.Credentials;
        var origin = _endpoint.For(call.Connection);
        // With a relative address that starts with "/", the origin's own path is replaced, not
        // appended to.
        using var message = new HttpRequestMessage(request.Method, new Uri(origin, request.RelativeAddress(credentials.SharingId)));
        message.Headers.Authorization = new AuthenticationHeaderValue("Bearer", credentials.Token);
        message.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue(JsonMediaType));
        if (request.Body != null)
        {
            // The body is serialized up front with the shared Gandi JSON options. The content type
            // is set explicitly.
            message.Content = new ByteArrayContent(JsonSerializer.SerializeToUtf8Bytes(request.Body, GandiJson.Options));
            message.Content.Headers.ContentType = new MediaTypeHeaderValue(JsonMediaType);
        }

        // A client is created per call and disposed with the response.
        using var client = _transport.CreateClient();
        using var response = await _http.SendAsync(client, message, _options.Timeout, ct);
        // The host check runs before any status handling.
        PluginHttp.EnsureFinalHost(response, origin);
        var status = (int)response.StatusCode;
        // These statuses throw before the body is read, so a failed reply is never buffered.
        if (status is 429 or >= 500)
        {
            throw new GandiApiException("The Gandi API is busy or failed; the call is retried later.", status);
        }

        // A 303 is allowed through as an ordinary reply. Every other 3xx throws.
        if (status is >= 300 and <= 399 && response.StatusCode != System.Net.HttpStatusCode.RedirectMethod)
        {
            throw new GandiApiException("The Gandi API answered with a redirect that is not followed.", status);
        }

        // The body is read under both the size limit and the timeout.
        var body = await _http.ReadBoundedAsync(response, _options.MaxBodyBytes, _options.Timeout, ct);
        return new GandiReply(response.StatusCode, body, ReadTotalCount(response));
    }

    /// <summary>The integer <c>Total-Count</c> response header, null when absent or not an integer.</summary>
    private static long? ReadTotalCount(HttpResponseMessage response)
    {
        // Only the first header value is read. NumberStyles.None rejects "-1" and " 5", which give
        // null.
        return response.Headers.TryGetValues(TotalCountHeader, out var values)
               && long.TryParse(values.FirstOrDefault(), NumberStyles.None, CultureInfo.InvariantCulture, out var total)
            ? total
            : null;
    }
}
