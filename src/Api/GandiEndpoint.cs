using Hostpanel.Sdk.Plugins.Registrar;

namespace Renrelia.Plugins.Gandi.Api;

/// <summary>
/// Where calls go and which environment a connection's test mode points them at. When the parameterless
/// constructor is used, each call picks its base address from the connection's <c>TestMode</c> flag,
/// so the same instance serves both the live and the sandbox environment. The internal constructor
/// pins one explicit address for tests.
/// </summary>
internal sealed class GandiEndpoint
{
    /// <summary>
    /// The root every API address in this plugin hangs off; the request URI takes this base and is joined with
    /// a relative path there.
    /// </summary>
    public static readonly Uri Live = new("https://api.gandi.net/");

    /// <summary>The service's shared test environment.</summary>
    public static readonly Uri Sandbox = new("https://api.sandbox.gandi.net/");

    /// <summary>
    /// Null unless the test constructor pinned one; null means each connection's TestMode decides.
    /// </summary>
    private readonly Uri? _override;

    /// <summary>Follows the connection's <c>TestMode</c> flag on every call.</summary>
    public GandiEndpoint()
    {
    }

    /// <summary>Pins one address - used by tests that answer on a loopback endpoint.</summary>
    internal GandiEndpoint(Uri fixedAddress)
    {
        ArgumentNullException.ThrowIfNull(fixedAddress);
        _override = fixedAddress;
    }

    /// <summary>The base address a connection's environment calls.</summary>
    public Uri For(RegistrarConnection connection)
    {
        ArgumentNullException.ThrowIfNull(connection);

        // A pinned address wins over TestMode, so a pinned instance sends live and test
        // connections alike to it.
        return _override ?? (connection.TestMode ? Sandbox : Live);
    }
}
