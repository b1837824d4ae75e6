namespace Renrelia.Plugins.Gandi.Api;

/// <summary>How the client talks to Gandi - the knobs an operator may turn.</summary>
/// <param name="Timeout">How long one call may take before it is cut off.</param>
/// <param name="MaxBodyBytes">
///   The most the client will read off one response body. Gandi's own mistake reports are small, so this
///   bound never turns a read success into a failure - it only stops a hostile or broken endpoint exhausting
///   memory.
/// </param>
internal sealed record GandiClientOptions(TimeSpan Timeout, int MaxBodyBytes)
{
    /// <summary>The defaults the plugin runs with.</summary>
    public static GandiClientOptions Default { get; } = new(
        Timeout: TimeSpan.FromSeconds(30),
        MaxBodyBytes: 4 * 1024 * 1024);
}
