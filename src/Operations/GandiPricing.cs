using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Registrar;
using Hostpanel.Sdk.Plugins.Results;
using Renrelia.Plugins.Gandi.Api;
using Renrelia.Plugins.Gandi.Api.Wire;
using Renrelia.Plugins.Gandi.Domain;
using System.Collections.Generic;

namespace Renrelia.Plugins.Gandi.Operations;

/// <summary>
/// Carries out the Gandi command that reports prices per tld: asks the availability check,
/// once per tld, for a probe name with the create, renew and transfer processes, and maps
/// each answer into that tld's prices. A tld Gandi rejects as invalid is left out, a refusal
/// of the credentials is reported as such, and any other unexpected answer is an error.
/// </summary>
internal sealed class GandiPricing
{
    /// <summary>
    /// A label no one is likely to hold, used only to ask for a tld's prices.
    /// </summary>
    private const string ProbeLabel = "hostpanel-price-probe-7f3c9a";

    /// <summary>
    /// The processes the command reports a price for.
    /// </summary>
    private static readonly string[] Processes = ["create", "renew", "transfer"];

    private readonly GandiApiClient _api;

    public GandiPricing(GandiApiClient api)
    {
        ArgumentNullException.ThrowIfNull(api);
        _api = api;
    }

    public async Task<ValueResult<IReadOnlyList<RegistrarTldPricing>, RegistrarRefusalReason>> GetAsync(
        GandiCall call, IReadOnlyList<string> tlds, CancellationToken ct)
    {
        var prices = new List<RegistrarTldPricing>();

        // Each tld costs one request, made one after another. An empty list of tlds returns an
        // empty, successful result.
        foreach (string tld in tlds)
        {
            // The probe label joined with the tld makes a full name, so the check can quote that
            // tld's prices whether or not the name is free.
            GandiRequest request = GandiRequest.Get("v5", "domain", "check")
                .WithQuery("name", ProbeLabel + "." + tld)
                .ForOrganization();

            foreach (string process in Processes)
            {
                request.WithQuery("processes", process);
            }

            GandiReply reply = await _api.SendAsync(call, request, ct);

            if (GandiReplies.IsDenied(reply))
            {
                // One denial ends the whole call, and the prices already gathered for earlier tlds
                // are dropped.
                return ValueResult<IReadOnlyList<RegistrarTldPricing>, RegistrarRefusalReason>.Refused(RegistrarRefusalReason.AccessDenied);
            }

            if (GandiReplies.IsInvalid(reply))
            {
                // A tld Gandi rejects is left out, and the remaining tlds are still priced.
                continue;
            }

            if (reply.Status != System.Net.HttpStatusCode.OK)
            {
                throw GandiReplies.Unexpected(reply);
            }

            RegistrarTldPricing? pricing = GandiPricingMapper.Map(tld, reply.Read<GandiCheckResponse>());

            // A tld the mapper yields nothing for is also left out, so the list may be shorter
            // than the tlds asked for.
            if (pricing is not null)
            {
                prices.Add(pricing);
            }
        }

        return ValueResult<IReadOnlyList<RegistrarTldPricing>, RegistrarRefusalReason>.Done(prices);
    }
}
