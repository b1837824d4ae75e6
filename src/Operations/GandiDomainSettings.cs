/*
 * Reads and changes one domain's nameservers, transfer lock, auto-renew and contacts through
 * Gandi's v5 domain endpoints, and reads its AuthInfo and report overview. Each setter first reads
 * the held state with a GET, returns at once if GandiReplies reports a failure, answers
 * AlreadyDone when the held value already matches, and only then writes with PUT or PATCH. The
 * readers map the domain or contacts reply into panel result types, and throw GandiApiException
 * when a reply lacks data the result needs. The injected GandiApiClient is the only shared state;
 * each call brings its own GandiCall and fqdn.
 */
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Registrar;
using Hostpanel.Sdk.Plugins.Results;
using Renrelia.Plugins.Gandi.Api;
using Renrelia.Plugins.Gandi.Api.Wire;
using Renrelia.Plugins.Gandi.Domain;

namespace Renrelia.Plugins.Gandi.Operations;

/// <summary>
/// Nameserver, transfer-lock, auto-renew, reporting (EPP code, contact,
/// overview) and contact-edit operations for one registered domain. Every
/// mutation checks the held value first so a repeat answers "already set".
/// </summary>
internal sealed class GandiDomainSettings
{
    /// <summary>
    /// The lock counts as on when this status is in the domain's status list, compared ordinally,
    /// so case must match exactly.
    /// </summary>
    private const string TransferProhibited = "clientTransferProhibited";

    // The registrar name on the domain's report.
    private const string RegistrarName = "Gandi SAS";

    // Gandi's limit on a domain's nameserver list.
    private const int MaxNameservers = 13;

    private readonly GandiApiClient _api;

    public GandiDomainSettings(GandiApiClient api)
    {
        // Failing fast here means later calls never meet a null client.
        ArgumentNullException.ThrowIfNull(api);
        _api = api;
    }

    public async Task<OperationResult<RegistrarRefusalReason>> SetNameserversAsync(
        GandiCall call, string fqdn, IReadOnlyList<string> nameservers, CancellationToken ct)
    {
        // Checked before any network call. An empty list or 14 entries is refused, even when some
        // entries repeat, and 1 to 13 entries go on.
        if (nameservers.Count > MaxNameservers || nameservers.Count == 0)
            return OperationResult<RegistrarRefusalReason>.Refused(RegistrarRefusalReason.InvalidNameservers);

        var reply = await _api.SendAsync(
            call,
            GandiRequest.Get(["v5", "domain", "domains", fqdn, "nameservers"]),
            ct);
        // A non-null result ends the call with that outcome; null means the reply can be read.
        var failure = GandiReplies.ActionFailure(reply);
        if (failure is not null)
            return failure;

        // PUT replaces the whole list, so compare as sets before touching
        // the zone.
        var current = reply.Read<List<string>>()
            .Select(name => GandiDomainName.TryNormalizeHost(name, out var normalized) && normalized is not null ? normalized : name)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // SetEquals ignores order and duplicates, and the set ignores case. Held {ns1.a.net,
        // ns2.a.net} against wanted [NS2.A.NET, ns1.a.net] gives AlreadyDone. Only held names are
        // normalized, falling back to the raw name when TryNormalizeHost fails.
        if (current.SetEquals(nameservers))
            return OperationResult<RegistrarRefusalReason>.AlreadyDone();

        // The caller's list goes out as given, not normalized.
        var written = await _api.SendAsync(
            call,
            GandiRequest.Put(["v5", "domain", "domains", fqdn, "nameservers"])
                .WithBody(new GandiNameservers(nameservers)),
            ct);
        // A refused write carries InvalidNameservers as its reason.
        return GandiReplies.Written(written, RegistrarRefusalReason.InvalidNameservers);
    }

    public async Task<OperationResult<RegistrarRefusalReason>> SetRegistrarLockAsync(
        GandiCall call, string fqdn, bool locked, CancellationToken ct)
    {
        var reply = await _api.SendAsync(
            call,
            GandiRequest.Get(["v5", "domain", "domains", fqdn]),
            ct);
        var failure = GandiReplies.ActionFailure(reply);
        if (failure is not null)
            return failure;

        // A domain with no status list counts as unlocked, so locking it sends the PATCH and
        // unlocking it answers AlreadyDone.
        var current = reply.Read<GandiDomainInfo>().Status?.Contains(TransferProhibited, StringComparer.Ordinal) ?? false;
        if (current == locked)
            return OperationResult<RegistrarRefusalReason>.AlreadyDone();

        var written = await _api.SendAsync(
            call,
            GandiRequest.Patch(["v5", "domain", "domains", fqdn, "status"])
                .WithBody(new GandiTransferLock(locked)),
            ct);
        // A refused write carries Conflict as its reason.
        return GandiReplies.Written(written, RegistrarRefusalReason.Conflict);
    }

    public async Task<OperationResult<RegistrarRefusalReason>> SetAutoRenewAsync(
        GandiCall call, string fqdn, bool enabled, CancellationToken ct)
    {
        var reply = await _api.SendAsync(
            call,
            GandiRequest.Get(["v5", "domain", "domains", fqdn]),
            ct);
        var failure = GandiReplies.ActionFailure(reply);
        if (failure is not null)
            return failure;

        // A missing Autorenew block compares null to the bool and never matches, so both enabling
        // and disabling then write.
        if (reply.Read<GandiDomainInfo>().Autorenew?.Enabled == enabled)
            return OperationResult<RegistrarRefusalReason>.AlreadyDone();

        var written = await _api.SendAsync(
            call,
            GandiRequest.Patch(["v5", "domain", "domains", fqdn, "autorenew"])
                .WithBody(new GandiAutorenew(enabled)),
            ct);
        return GandiReplies.Written(written, RegistrarRefusalReason.Conflict);
    }

    /// <summary>
    /// The domain's AuthInfo. An empty one answers NotSupported.
    /// </summary>
    public async Task<ValueResult<RegistrarEppCode, RegistrarRefusalReason>> GetEppCodeAsync(
        GandiCall call, string fqdn, CancellationToken ct)
    {
        var reply = await _api.SendAsync(
            call,
            GandiRequest.Get(["v5", "domain", "domains", fqdn]),
            ct);
        // This is the ReadFailure form typed for value results; a non-null result is returned as
        // it is.
        var failure = GandiReplies.ReadFailure<RegistrarEppCode>(reply);
        if (failure is not null)
            return failure;

        var code = reply.Read<GandiDomainInfo>().AuthInfo;
        // A null or empty AuthInfo both give NotSupported rather than an empty code.
        return string.IsNullOrEmpty(code)
            ? ValueResult<RegistrarEppCode, RegistrarRefusalReason>.NotSupported()
            : ValueResult<RegistrarEppCode, RegistrarRefusalReason>.Done(new RegistrarEppCode(code));
    }

    /// <summary>
    /// The owner contact in the field model. A reply with no owner throws.
    /// </summary>
    public async Task<ValueResult<RegistrarContact, RegistrarRefusalReason>> GetContactAsync(
        GandiCall call, string fqdn, CancellationToken ct)
    {
        var reply = await _api.SendAsync(
            call,
            GandiRequest.Get(["v5", "domain", "domains", fqdn, "contacts"]),
            ct);
        var failure = GandiReplies.ReadFailure<RegistrarContact>(reply);
        if (failure is not null)
            return failure;

        // Without an owner no contact can be built, so the reply is treated as broken and the call
        // throws instead of returning a refusal.
        var owner = reply.Read<GandiContacts>().Owner
            ?? throw new GandiApiException("The Gandi API answered contacts without an owner.");
        return ValueResult<RegistrarContact, RegistrarRefusalReason>.Done(GandiContactMapper.FromGandi(owner));
    }

    /// <summary>
    /// Rewrites the owner contact and every role named on the domain. The
    /// owner's given and family names are its identity: a changed name is
    /// refused rather than guessed at.
    /// </summary>
    public async Task<OperationResult<RegistrarRefusalReason>> SetContactAsync(
        GandiCall call, string fqdn, RegistrarContactContext context, CancellationToken ct)
    {
        var roleContacts = context.RoleContacts;

        // All four contacts are mapped before any request, so a contact the mapper rejects ends as
        // Rejected without reading the domain. Each role is mapped from its entry in RoleContacts,
        // with the main contact passed as the alternative.
        if (!GandiContactMapper.TryToGandi(context.Contact, null, out var owner) || owner is null)
            return OperationResult<RegistrarRefusalReason>.Refused(RegistrarRefusalReason.Rejected);
        if (!GandiContactMapper.TryToGandi(roleContacts.AdminOr(context.Contact), null, out var admin) || admin is null)
            return OperationResult<RegistrarRefusalReason>.Refused(RegistrarRefusalReason.Rejected);
        if (!GandiContactMapper.TryToGandi(roleContacts.TechnicalOr(context.Contact), null, out var tech) || tech is null)
            return OperationResult<RegistrarRefusalReason>.Refused(RegistrarRefusalReason.Rejected);
        if (!GandiContactMapper.TryToGandi(roleContacts.BillingOr(context.Contact), null, out var bill) || bill is null)
            return OperationResult<RegistrarRefusalReason>.Refused(RegistrarRefusalReason.Rejected);

        var reply = await _api.SendAsync(
            call,
            GandiRequest.Get(["v5", "domain", "domains", fqdn, "contacts"]),
            ct);
        var failure = GandiReplies.ActionFailure(reply);
        if (failure is not null)
            return failure;

        var current = reply.Read<GandiContacts>();
        var heldOwner = current.Owner
            ?? throw new GandiApiException("The Gandi API answered contacts without an owner.");
        // Example: held "Ann Lee" and wanted " ann lee " pass this guard. Wanted "Ann Li" is
        // refused as Rejected and nothing is written.
        if (!SameName(heldOwner, owner))
            return OperationResult<RegistrarRefusalReason>.Refused(RegistrarRefusalReason.Rejected);

        // The two flags decide which writes happen, so an unchanged owner or unchanged roles are
        // never sent again.
        var detailsChanged = !GandiContactMapper.SameDetails(heldOwner, owner);
        var rolesChanged =
            !GandiContactMapper.SameDetails(current.Admin, admin) ||
            !GandiContactMapper.SameDetails(current.Tech, tech) ||
            !GandiContactMapper.SameDetails(current.Bill, bill);

        if (!detailsChanged && !rolesChanged)
            return OperationResult<RegistrarRefusalReason>.AlreadyDone();

        // The owner is written first. If that write is not Done, its result is returned at once
        // and the roles are not patched. If the owner write succeeds and the roles write then
        // fails, the owner change stays.
        if (detailsChanged)
        {
            // The body has no name or organisation fields, which matches SameName treating those
            // as fixed.
            var ownerWrite = await _api.SendAsync(
                call,
                GandiRequest.Put(["v5", "domain", "domains", fqdn, "contacts", "owner"])
                    .WithBody(new GandiOwnerUpdate(
                        owner.Country, owner.Email, owner.StreetAddr, owner.City,
                        owner.Zip, owner.State, owner.Phone)),
                ct);
            var written = GandiReplies.Written(ownerWrite, RegistrarRefusalReason.Rejected);
            if (written.Outcome != PanelOperationOutcome.Done)
                return written;
        }

        if (rolesChanged)
        {
            // The roles body passes null for the owner; the owner is only written by the PUT
            // above.
            var rolesWrite = await _api.SendAsync(
                call,
                GandiRequest.Patch(["v5", "domain", "domains", fqdn, "contacts"])
                    .WithBody(new GandiContacts(null, admin, tech, bill)),
                ct);
            return GandiReplies.Written(rolesWrite, RegistrarRefusalReason.Rejected);
        }

        // Reached only when the owner details changed, the roles did not, and the owner write came
        // back Done.
        return OperationResult<RegistrarRefusalReason>.Done();
    }

    /// <summary>
    /// The report's overview: the registrar, the registrant line and the
    /// creation and expiry dates.
    /// </summary>
    public async Task<ValueResult<RegistrarWhois, RegistrarRefusalReason>> GetWhoisAsync(
        GandiCall call, string fqdn, CancellationToken ct)
    {
        var reply = await _api.SendAsync(
            call,
            GandiRequest.Get(["v5", "domain", "domains", fqdn]),
            ct);
        var failure = GandiReplies.ReadFailure<RegistrarWhois>(reply);
        if (failure is not null)
            return failure;

        var dates = reply.Read<GandiDomainInfo>().Dates;
        // Both dates are required for the result, so a missing one throws rather than producing a
        // partial overview.
        if (dates?.CreatedAt is not { } created || dates.RegistryEndsAt is not { } ends)
            throw new GandiApiException("The Gandi API answered a domain without its registration dates.");

        // The registrant line is the owner contact's organisation, else its
        // own name.
        var contacts = await _api.SendAsync(
            call,
            GandiRequest.Get(["v5", "domain", "domains", fqdn, "contacts"]),
            ct);
        // The second read can fail on its own; its failure is returned even though the domain read
        // succeeded.
        failure = GandiReplies.ReadFailure<RegistrarWhois>(contacts);
        if (failure is not null)
            return failure;
        var owner = contacts.Read<GandiContacts>().Owner;
        // ?? tests only for null, so an empty OrgName is used as it is. With no organisation,
        // given "Ann" and no family name give "Ann". With no owner at all the result is the empty
        // string.
        var registrant = owner?.OrgName
            ?? string.Join(' ', new[] { owner?.Given, owner?.Family }.Where(part => !string.IsNullOrWhiteSpace(part)));

        // The registrar name is always the fixed constant, never taken from the reply.
        return ValueResult<RegistrarWhois, RegistrarRefusalReason>.Done(
            new RegistrarWhois(RegistrarName, registrant, created, ends));
    }

    /// <summary>
    /// The owner's identity: given and family names and organisation,
    /// compared without surrounding spaces or case.
    /// </summary>
    private static bool SameName(GandiContact held, GandiContact wanted) =>
        string.Equals(held.Given?.Trim(), wanted.Given?.Trim(), StringComparison.OrdinalIgnoreCase) &&
        string.Equals(held.Family?.Trim(), wanted.Family?.Trim(), StringComparison.OrdinalIgnoreCase) &&
        string.Equals(NullIfBlank(held.OrgName), NullIfBlank(wanted.OrgName), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Null, empty and whitespace-only organisations all become null, so they compare as equal.
    /// Given and family names are only trimmed, so a null name and an empty one differ.
    /// </summary>
    private static string? NullIfBlank(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}
