// Stand-in for the hosting panel's SDK (Hostpanel.Sdk): only the members the Gandi plug-in calls.
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace Hostpanel.Sdk.Base;

/// <summary>The base of a registrar plug-in: its logger and its own settings.</summary>
public abstract class RegistrarProviderBase
{
    private readonly IConfiguration _configuration;

    protected RegistrarProviderBase(string pluginId, IConfiguration configuration, ILogger logger)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(pluginId);
        ArgumentNullException.ThrowIfNull(configuration);
        ArgumentNullException.ThrowIfNull(logger);
        _configuration = configuration;
        Logger = logger;
    }

    /// <summary>The plug-in's logger.</summary>
    protected ILogger Logger { get; }

    /// <summary>One of the plug-in's own settings, or null when it is not set.</summary>
    protected string? GetConfig(string key) => _configuration[key];
}
