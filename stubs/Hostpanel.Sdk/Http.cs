// Stand-in for the hosting panel's SDK (Hostpanel.Sdk): only the members the Gandi plug-in calls.
namespace Hostpanel.Sdk.Plugins.Http;

/// <summary>What went wrong with a plug-in's HTTP call.</summary>
public enum PluginHttpFault
{
    Timeout,
    Transport,
    BodyTooLarge,
    HostMismatch,
}

/// <summary>A plug-in's HTTP call that failed below the HTTP status.</summary>
public sealed class PluginHttpException : Exception
{
    public PluginHttpException(PluginHttpFault fault, string message, Exception? inner = null)
        : base(message, inner)
    {
        Fault = fault;
    }

    public PluginHttpFault Fault { get; }
}

/// <summary>Sends a plug-in's requests under a timeout measured on the given clock and reads bounded bodies.</summary>
public sealed class PluginHttp
{
    private readonly TimeProvider _time;

    public PluginHttp(TimeProvider time)
    {
        ArgumentNullException.ThrowIfNull(time);
        _time = time;
    }

    /// <summary>Sends <paramref name="request"/>; a timeout or a transport failure throws <see cref="PluginHttpException"/>.</summary>
    public Task<HttpResponseMessage> SendAsync(HttpClient client, HttpRequestMessage request, TimeSpan timeout, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(client);
        ArgumentNullException.ThrowIfNull(request);
        return WithTimeoutAsync(token => client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token), timeout, ct);
    }

    /// <summary>The body's bytes; a body over <paramref name="maxBytes"/> throws <see cref="PluginHttpException"/>.</summary>
    public Task<byte[]> ReadBoundedAsync(HttpResponseMessage response, int maxBytes, TimeSpan timeout, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(response);
        return WithTimeoutAsync(
            async token =>
            {
                await using var stream = await response.Content.ReadAsStreamAsync(token);
                using var body = new MemoryStream();
                var buffer = new byte[81920];
                int read;
                while ((read = await stream.ReadAsync(buffer, token)) > 0)
                {
                    if (body.Length + read > maxBytes)
                    {
                        throw new PluginHttpException(PluginHttpFault.BodyTooLarge, "The response body is larger than allowed.");
                    }

                    body.Write(buffer, 0, read);
                }

                return body.ToArray();
            },
            timeout,
            ct);
    }

    /// <summary>Throws <see cref="PluginHttpException"/> when the answered request left the origin's scheme, host or port.</summary>
    public static void EnsureFinalHost(HttpResponseMessage response, Uri origin)
    {
        ArgumentNullException.ThrowIfNull(response);
        ArgumentNullException.ThrowIfNull(origin);
        var final = response.RequestMessage?.RequestUri;
        if (final is null || !final.IsAbsoluteUri
            || Uri.Compare(final, origin, UriComponents.SchemeAndServer, UriFormat.Unescaped, StringComparison.OrdinalIgnoreCase) != 0)
        {
            throw new PluginHttpException(PluginHttpFault.HostMismatch, "The response came from another host than the one called.");
        }
    }

    private async Task<T> WithTimeoutAsync<T>(Func<CancellationToken, Task<T>> run, TimeSpan timeout, CancellationToken ct)
    {
        using var timer = new CancellationTokenSource(timeout, _time);
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, timer.Token);
        try
        {
            return await run(linked.Token);
        }
        catch (OperationCanceledException ex) when (timer.IsCancellationRequested && !ct.IsCancellationRequested)
        {
            throw new PluginHttpException(PluginHttpFault.Timeout, "The call timed out.", ex);
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException)
        {
            throw new PluginHttpException(PluginHttpFault.Transport, "The call failed in transport.", ex);
        }
    }
}
