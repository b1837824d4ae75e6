namespace Renrelia.Plugins.Gandi.Api;

/// <summary>A malformed response, undecodable body, 429/5xx status, or redirect; the bridge maps it into the
/// uniform bounded retryable or TerminalFailure outcome. The message never carries a host name,
/// URI, path or token value.</summary>
public sealed class GandiApiException : Exception
{
    public GandiApiException(string message)
        : base(message)
    {
    }

    /// <summary>
    /// Used for failures tied to an HTTP status. The single-argument constructor leaves StatusCode
    /// null.
    /// </summary>
    public GandiApiException(string message, int statusCode)
        : base(message)
    {
        StatusCode = statusCode;
    }

    /// <summary>The HTTP status when the failure carried one.</summary>
    public int? StatusCode { get; }
}
