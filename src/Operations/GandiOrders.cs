using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Registrar;
using Hostpanel.Sdk.Plugins.Results;
using Renrelia.Plugins.Gandi.Api;
using Renrelia.Plugins.Gandi.Api.Wire;
using Renrelia.Plugins.Gandi.Domain;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;

namespace Renrelia.Plugins.Gandi.Operations;

/// <summary>
/// Carries out the Gandi commands that order a domain: ask whether a name is free, register
/// it, transfer it in and renew it. Gandi starts a registration and a transfer in the
/// background and answers before the work is done, so the same attempt may be made again:
/// before ordering, a name already kept under the account, one still being created or one
/// whose transfer is already under way is answered as already done, and a creation that
/// stopped is refused so the system may try once more.
/// </summary>
internal sealed class GandiOrders
{
    /// <summary>
    /// The most years one command may register, transfer or renew a domain for.
    /// </summary>
    private const int MaxYears = 10;

    /// <summary>
    /// The <c>step</c> Gandi reports for a registration that did not finish.
    /// </summary>
    private const string FailedStep = "ERROR";

    private readonly GandiApiClient _api;

    public GandiOrders(GandiApiClient api)
    {
        ArgumentNullException.ThrowIfNull(api);
        _api = api;
    }

    /// <summary>
    /// Asks Gandi whether a name is free to register.
    /// </summary>
    public async Task<ValueResult<RegistrarAvailability, RegistrarRefusalReason>> CheckAvailabilityAsync(
        GandiCall call, string fqdn, CancellationToken ct)
    {
        GandiReply reply = await _api.SendAsync(call,
            GandiRequest.Get("v5", "domain", "check").WithQuery("name", fqdn).ForOrganization(), ct);

        if (GandiReplies.IsDenied(reply))
        {
            return ValueResult<RegistrarAvailability, RegistrarRefusalReason>.Refused(RegistrarRefusalReason.AccessDenied);
        }

        if (GandiReplies.IsInvalid(reply))
        {
            return ValueResult<RegistrarAvailability, RegistrarRefusalReason>.Done(new RegistrarAvailability(false)
            {
                Reason = RegistrarAvailabilityReason.InvalidName,
            });
        }

        if (reply.Status != HttpStatusCode.OK)
        {
            throw GandiReplies.Unexpected(reply);
        }

        var products = reply.Read<GandiCheckResponse>().Products;
        GandiCheckProduct? entry = products?.FirstOrDefault(item =>
            string.Equals(item.Name, fqdn, StringComparison.OrdinalIgnoreCase));

        RegistrarAvailability? mapped = GandiAvailabilityMapper.Map(entry);
        if (mapped is null)
        {
            throw new GandiApiException("The registry did not answer the availability check; it is retried later.");
        }

        return ValueResult<RegistrarAvailability, RegistrarRefusalReason>.Done(mapped);
    }

    /// <summary>
    /// Orders the registration of a name with the holder, administrator, technical and billing
    /// contacts, and the given name servers when there are any. A name already kept or still
    /// being created under the account is answered as already done without ordering again.
    /// Gandi starts the registration in the background, so an accepted order means begun.
    /// </summary>
    public async Task<ValueResult<RegistrarOrder, RegistrarRefusalReason>> RegisterAsync(
        GandiCall call, string fqdn, RegistrarRegisterContext context,
        IReadOnlyList<string> nameservers, CancellationToken ct)
    {
        // The years must lie between 1 and MaxYears, so 0 or 11 is refused before Gandi is asked
        // anything, and so is a registration with bad contacts.
        if (context.Years < 1 || context.Years > MaxYears)
        {
            return ValueResult<RegistrarOrder, RegistrarRefusalReason>.Refused(RegistrarRefusalReason.YearsNotAllowed);
        }

        // Contacts are checked before the lookup and the order, so a registrant that cannot be
        // mapped is refused without any request being sent.
        if (!TryContacts(context.Contact, context.RoleContacts, context.WhoisPrivacy, out GandiOrderContacts? contacts) || contacts is null)
        {
            return ValueResult<RegistrarOrder, RegistrarRefusalReason>.Refused(RegistrarRefusalReason.InvalidRegistrant);
        }

        // This check runs before ordering, so a repeated attempt answers with the name already
        // held or still being created instead of ordering it twice. A registration passes false,
        // so a transfer already under way is not looked for here.
        ValueResult<RegistrarOrder, RegistrarRefusalReason>? existing = await FindExistingAsync(call, fqdn, false, ct);
        if (existing is not null)
        {
            return existing;
        }

        // When no name servers are given, null is sent rather than an empty list.
        GandiCreateDomain body = new(fqdn, contacts.Owner, contacts.Admin, contacts.Tech, contacts.Bill,
            context.Years, nameservers.Count == 0 ? null : nameservers);

        GandiReply reply = await _api.SendAsync(call,
            GandiRequest.Post("v5", "domain", "domains").WithBody(body).ForOrganization(), ct);

        return Accepted(reply, fqdn,
            RegistrarRefusalReason.RegistrationFailed, RegistrarRefusalReason.YearsNotAllowed);
    }

    /// <summary>
    /// Orders the transfer of a name in from another registrar against its authorisation code,
    /// with the holder, administrator, technical and billing contacts and the years to add.
    /// A name already kept, still being created or already being transferred in under the
    /// account is answered as already done without ordering again. Gandi starts the transfer in
    /// the background, so an accepted order means begun.
    /// </summary>
    public async Task<ValueResult<RegistrarOrder, RegistrarRefusalReason>> TransferAsync(
        GandiCall call, string fqdn, RegistrarTransferContext context, CancellationToken ct)
    {
        if (context.Years < 1 || context.Years > MaxYears)
        {
            return ValueResult<RegistrarOrder, RegistrarRefusalReason>.Refused(RegistrarRefusalReason.YearsNotAllowed);
        }

        // The code is trimmed first, so an all-blank code ends up empty and is refused. A code
        // with a control character anywhere in it is refused as well.
        string? code = context.EppCode?.Trim();
        if (string.IsNullOrEmpty(code) || code.Any(char.IsControl))
        {
            return ValueResult<RegistrarOrder, RegistrarRefusalReason>.Refused(RegistrarRefusalReason.AuthInvalid);
        }

        if (!TryContacts(context.Contact, context.RoleContacts, context.WhoisPrivacy, out GandiOrderContacts? contacts) || contacts is null)
        {
            return ValueResult<RegistrarOrder, RegistrarRefusalReason>.Refused(RegistrarRefusalReason.InvalidRegistrant);
        }

        // Transfers pass true, so a transfer of this name already under way is answered as already
        // done.
        ValueResult<RegistrarOrder, RegistrarRefusalReason>? existing = await FindExistingAsync(call, fqdn, true, ct);
        if (existing is not null)
        {
            return existing;
        }

        GandiTransferIn body = new(fqdn, code, contacts.Owner, contacts.Admin, contacts.Tech, contacts.Bill, context.Years);

        GandiReply reply = await _api.SendAsync(call,
            GandiRequest.Post("v5", "domain", "transferin").WithBody(body).ForOrganization(), ct);

        // A transfer maps both a conflict and an invalid request to TransferFailed.
        return Accepted(reply, fqdn,
            RegistrarRefusalReason.TransferFailed, RegistrarRefusalReason.TransferFailed);
    }

    /// <summary>
    /// Adds years to a registration. A domain whose registry expiry already lies at least the
    /// asked years past the stored expiry counts as already renewed and is not renewed again.
    /// </summary>
    public async Task<ValueResult<RegistrarOrder, RegistrarRefusalReason>> RenewAsync(
        GandiCall call, string fqdn, RegistrarRenewContext context, CancellationToken ct)
    {
        if (context.Years < 1 || context.Years > MaxYears)
        {
            return ValueResult<RegistrarOrder, RegistrarRefusalReason>.Refused(RegistrarRefusalReason.YearsNotAllowed);
        }

        GandiReply existing = await _api.SendAsync(call,
            GandiRequest.Get("v5", "domain", "domains", fqdn), ct);

        if (GandiReplies.IsNotFound(existing))
        {
            return ValueResult<RegistrarOrder, RegistrarRefusalReason>.NotFound();
        }

        if (GandiReplies.IsDenied(existing))
        {
            return ValueResult<RegistrarOrder, RegistrarRefusalReason>.Refused(RegistrarRefusalReason.AccessDenied);
        }

        if (existing.Status != HttpStatusCode.OK)
        {
            throw GandiReplies.Unexpected(existing);
        }

        // Dates may be missing, and then the renewal goes ahead.
        DateTimeOffset? keptUntil = existing.Read<GandiDomainInfo>().Dates?.RegistryEndsAt;

        // Both dates must be known. For example, with 2 years asked, a registry expiry at or past
        // the stored expiry plus two years counts as already renewed.
        if (context.CurrentExpiresAt is { } stored && keptUntil is { } current
            && current >= stored.AddYears(context.Years))
        {
            return ValueResult<RegistrarOrder, RegistrarRefusalReason>.AlreadyDone(new RegistrarOrder(fqdn, current, false));
        }

        GandiReply reply = await _api.SendAsync(call,
            GandiRequest.Post("v5", "domain", "domains", fqdn, "renew")
                .WithBody(new GandiDuration(context.Years)).ForOrganization(), ct);

        if (reply.IsSuccess)
        {
            // Gandi confirms the renewal but does not say where it now ends, so the date is
            // left for the order to read back.
            return ValueResult<RegistrarOrder, RegistrarRefusalReason>.Done(new RegistrarOrder(fqdn, null, false));
        }

        // A registration or transfer treats a conflict apart, but a renewal does not, so a
        // conflict here reaches Refusal and is thrown as unexpected.
        return Refusal<RegistrarOrder>(reply, RegistrarRefusalReason.YearsNotAllowed);
    }

    /// <summary>
    /// Reports whether a name is kept, still being created or being transferred in under the
    /// account; a name with none of these is not found.
    /// </summary>
    public async Task<ValueResult<RegistrarOrder, RegistrarRefusalReason>> CheckDomainActiveAsync(
        GandiCall call, string fqdn, CancellationToken ct)
    {
        // true, so a transfer under way also counts as active.
        ValueResult<RegistrarOrder, RegistrarRefusalReason>? existing = await FindExistingAsync(call, fqdn, true, ct);

        if (existing is null)
        {
            return ValueResult<RegistrarOrder, RegistrarRefusalReason>.NotFound();
        }

        // Value is only set for the found cases. A refusal has no value and is passed on as it
        // came.
        RegistrarOrder? order = existing.Value;

        return order is not null
            ? ValueResult<RegistrarOrder, RegistrarRefusalReason>.Done(order)
            : existing;
    }

    /// <summary>
    /// Asks whether Gandi already keeps a name under the account, is still creating it, or
    /// stopped creating it; when asked to, also whether a transfer of the name is under way.
    /// Returns <c>null</c> when none of these holds.
    /// </summary>
    private async Task<ValueResult<RegistrarOrder, RegistrarRefusalReason>?> FindExistingAsync(
        GandiCall call, string fqdn, bool includeTransfer, CancellationToken ct)
    {
        GandiReply domain = await _api.SendAsync(call,
            GandiRequest.Get("v5", "domain", "domains", fqdn), ct);

        // A name already kept is reported with its registry expiry, which is null when the reply
        // carries no dates. The last argument is false only here; every case still being worked on
        // passes true.
        if (domain.Status == HttpStatusCode.OK)
        {
            DateTimeOffset? keptUntil = domain.Read<GandiDomainInfo>().Dates?.RegistryEndsAt;
            return ValueResult<RegistrarOrder, RegistrarRefusalReason>.AlreadyDone(new RegistrarOrder(fqdn, keptUntil, false));
        }

        if (GandiReplies.IsDenied(domain))
        {
            return ValueResult<RegistrarOrder, RegistrarRefusalReason>.Refused(RegistrarRefusalReason.AccessDenied);
        }

        // Apart from an OK or a denial, only a not found lets the next lookup run. Any other
        // status throws.
        EnsureNotFound(domain);

        GandiReply status = await _api.SendAsync(call,
            GandiRequest.Get("v5", "domain", "domains", fqdn, "createstatus"), ct);

        // A 303 answer is treated the same as a creation still running.
        if (status.Status == HttpStatusCode.RedirectMethod)
        {
            return ValueResult<RegistrarOrder, RegistrarRefusalReason>.AlreadyDone(new RegistrarOrder(fqdn, null, true));
        }

        if (status.Status == HttpStatusCode.OK)
        {
            string? step = status.Read<GandiCreateStatus>().Step;

            // A creation that stopped is reported as a refusal so a fresh application may be
            // put in, while one still running is reported as begun so the poll carries on
            // rather than asking a second time for the same name.
            return string.Equals(step, FailedStep, StringComparison.OrdinalIgnoreCase)
                ? ValueResult<RegistrarOrder, RegistrarRefusalReason>.Refused(RegistrarRefusalReason.RegistrationFailed)
                : ValueResult<RegistrarOrder, RegistrarRefusalReason>.AlreadyDone(new RegistrarOrder(fqdn, null, true));
        }

        // Only a not found moves on, meaning no creation is recorded for the name.
        EnsureNotFound(status);

        if (!includeTransfer)
        {
            return null;
        }

        GandiReply transfer = await _api.SendAsync(call,
            GandiRequest.Get("v5", "domain", "transferin", fqdn), ct);

        // The transfer lookup needs an OK; a not found means no transfer, and any other status
        // throws.
        if (transfer.Status == HttpStatusCode.OK)
        {
            return ValueResult<RegistrarOrder, RegistrarRefusalReason>.AlreadyDone(new RegistrarOrder(fqdn, null, true));
        }

        EnsureNotFound(transfer);

        return null;
    }

    private static void EnsureNotFound(GandiReply reply)
    {
        if (!GandiReplies.IsNotFound(reply))
        {
            throw GandiReplies.Unexpected(reply);
        }
    }

    private static ValueResult<RegistrarOrder, RegistrarRefusalReason> Accepted(
        GandiReply reply, string fqdn, RegistrarRefusalReason conflict, RegistrarRefusalReason invalid)
    {
        if (reply.IsSuccess)
        {
            // Gandi starts the name in the background and answers before it has gone through,
            // so "accepted" means begun and the expiry is read back once it has finished.
            return ValueResult<RegistrarOrder, RegistrarRefusalReason>.Done(new RegistrarOrder(fqdn, null, true));
        }

        // A conflict gets its own reason, set by the caller: RegistrationFailed for a registration
        // and TransferFailed for a transfer.
        if (reply.Status == HttpStatusCode.Conflict)
        {
            return ValueResult<RegistrarOrder, RegistrarRefusalReason>.Refused(conflict);
        }

        return Refusal<RegistrarOrder>(reply, invalid);
    }

    private static ValueResult<T, RegistrarRefusalReason> Refusal<T>(GandiReply reply, RegistrarRefusalReason invalid)
        where T : class
    {
        // The checks run in this order: denied, payment, invalid, not found. Any other status
        // throws.
        if (GandiReplies.IsDenied(reply))
        {
            return ValueResult<T, RegistrarRefusalReason>.Refused(RegistrarRefusalReason.AccessDenied);
        }

        if (GandiReplies.IsPaymentRequired(reply))
        {
            return ValueResult<T, RegistrarRefusalReason>.Refused(RegistrarRefusalReason.InsufficientCredit);
        }

        if (GandiReplies.IsInvalid(reply))
        {
            return ValueResult<T, RegistrarRefusalReason>.Refused(invalid);
        }

        if (GandiReplies.IsNotFound(reply))
        {
            return ValueResult<T, RegistrarRefusalReason>.NotFound();
        }

        throw GandiReplies.Unexpected(reply);
    }

    private static bool TryContacts(
        RegistrarContact registrant, RegistrarRoleContacts roles, bool hideFromWhois, out GandiOrderContacts? contacts)
    {
        contacts = null;

        // All four contacts must map. The && stops at the first one that fails, which leaves
        // contacts null and returns false. The registrant is passed as the alternative for each
        // role contact.
        if (GandiContactMapper.TryToGandi(registrant, hideFromWhois, out GandiContact? owner)
            && owner is not null
            && GandiContactMapper.TryToGandi(roles.AdminOr(registrant), hideFromWhois, out GandiContact? admin)
            && admin is not null
            && GandiContactMapper.TryToGandi(roles.TechnicalOr(registrant), hideFromWhois, out GandiContact? tech)
            && tech is not null
            && GandiContactMapper.TryToGandi(roles.BillingOr(registrant), hideFromWhois, out GandiContact? bill)
            && bill is not null)
        {
            contacts = new GandiOrderContacts(owner, admin, tech, bill);
            return true;
        }

        return false;
    }
}
