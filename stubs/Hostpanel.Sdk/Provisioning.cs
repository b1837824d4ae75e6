// Stand-in for the hosting panel's SDK (Hostpanel.Sdk): only the members the Gandi plug-in calls.
using Hostpanel.Sdk.Plugins.Enums;

namespace Hostpanel.Sdk.Plugins.Provisioning;

/// <summary>The panel's HTTP transport, handed to a plug-in.</summary>
public interface IPanelTransport
{
    /// <summary>A client for one call; the caller disposes it.</summary>
    HttpClient CreateClient();
}

/// <summary>The result of a connection test.</summary>
public sealed class PanelConnectionTestResult
{
    private PanelConnectionTestResult(PanelConnectionOutcome outcome, string? account, int? domainCount)
    {
        Outcome = outcome;
        Account = account;
        DomainCount = domainCount;
    }

    public PanelConnectionOutcome Outcome { get; }

    public string? Account { get; }

    public int? DomainCount { get; }

    public static PanelConnectionTestResult Connected(string? account, int? domainCount) =>
        new(PanelConnectionOutcome.Connected, account, domainCount);

    public static PanelConnectionTestResult Failed(PanelConnectionOutcome outcome) => new(outcome, null, null);
}
