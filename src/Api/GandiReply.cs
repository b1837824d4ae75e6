using System.Net;

namespace Renrelia.Plugins.Gandi.Api;

/// <summary>What came back from one call, success or not.</summary>
/// <param name="Status">The HTTP status the call ended with.</param>
/// <param name="Body">The raw body, empty when there was none.</param>
/// <param name="TotalCount">The total a list endpoint reported, or <see langword="null"/> when it reported none.</param>
internal sealed record GandiReply(HttpStatusCode Status, byte[] Body, long? TotalCount)
{
    /// <summary>Whether the call succeeded - a 2xx status.</summary>
    public bool IsSuccess => (int)Status is >= 200 and <= 299;

    /// <summary>Reads the body as a <typeparamref name="T"/>.</summary>
    /// <remarks>
    /// A body that is not JSON at all - a proxy error page, a truncated read - is turned into the domain's
    /// own exception here, like every other reason a read comes back empty.
    /// </remarks>
    public T Read<T>()
        where T : class
    {
        try
        {
            // Null comes back only for a body that is literally JSON null; an empty body throws
            // JsonException instead and is handled below.
            return System.Text.Json.JsonSerializer.Deserialize<T>(Body, GandiJson.Options)
                ?? throw new GandiApiException("The Gandi API answered with an empty body.");
        }
        catch (System.Text.Json.JsonException)
        {
            // The JsonException is not attached, so callers see only this message and never the
            // parser's detail.
            throw new GandiApiException("The Gandi API answered with a body that could not be read.");
        }
    }
}
