using System.Net;
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Http;
using Hostpanel.Sdk.Plugins.Provisioning;
using Renrelia.Plugins.Gandi.Api;

namespace Renrelia.Plugins.Gandi.Operations;

/// <summary>
/// Proves the saved API secret can read the accounts whose domains will
/// provision: a one-item page of the domain list.
/// </summary>
internal sealed class GandiConnectionTest
{
    private readonly GandiApiClient _api;

    public GandiConnectionTest(GandiApiClient api)
    {
        ArgumentNullException.ThrowIfNull(api);
        _api = api;
    }

    /// <summary>
    /// Transport and API exceptions both count as ConnectionFailed. A reply that arrives is judged
    /// by its content: a denial means AuthenticationFailed, and any other non-OK status means
    /// ConnectionFailed.
    /// </summary>
    public async Task<PanelConnectionTestResult> RunAsync(GandiCall call, CancellationToken ct)
    {
        GandiReply reply;
        try
        {
            // The query asks for one item per page, so the check reads the smallest possible page
            // and still gets the total count.
            reply = await _api.SendAsync(
                call,
                GandiRequest.Get("v5", "domain", "domains")
                    .WithQuery("per_page", "1")
                    .ForOrganization(),
                ct);
        }
        catch (PluginHttpException)
        {
            return PanelConnectionTestResult.Failed(PanelConnectionOutcome.ConnectionFailed);
        }
        catch (GandiApiException)
        {
            return PanelConnectionTestResult.Failed(PanelConnectionOutcome.ConnectionFailed);
        }

        // Denial is checked before the status, so a rejected key reports as an authentication
        // failure rather than a connection failure.
        if (GandiReplies.IsDenied(reply))
            return PanelConnectionTestResult.Failed(PanelConnectionOutcome.AuthenticationFailed);
        if (reply.Status != HttpStatusCode.OK)
            return PanelConnectionTestResult.Failed(PanelConnectionOutcome.ConnectionFailed);

        // A count beyond the int range simply drops the count rather than
        // failing a successful connection.
        var total = reply.TotalCount is <= int.MaxValue ? (int?)reply.TotalCount.Value : null;
        return PanelConnectionTestResult.Connected(null, total);
    }
}
