/*
 * Manages a domain's mail forwards through the registrar's v5 email API, keyed by mailbox. Each
 * public operation first normalises and validates its input through TryRule or TrySource, which
 * refuses bad input as unsupported. It then calls FindAsync to page the domain's forwards for a
 * matching mailbox, and only after that issues at most one write: a POST to create, a PUT to
 * replace the destination list, or a DELETE. Lookup failures are returned unchanged, and write
 * replies go through GandiReplies.Written.
 */
using System.Globalization;
using Renrelia.Plugins.Gandi.Api;
using Renrelia.Plugins.Gandi.Api.Wire;
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Registrar;
using Hostpanel.Sdk.Plugins.Results;

namespace Renrelia.Plugins.Gandi.Operations;

/// <summary>
/// Add, update or delete a forward.
/// Add, update and delete walk the domain's forwards to find the one for the
/// mailbox. Add and update decide at the destination set, where a
/// same-destination forward is a no-op; delete also treats a 404 on the DELETE
/// as already done. That walk costs a request per hundred forwards of the domain.
/// </summary>
internal sealed class GandiEmailForwarding
{
    /// <summary>
    /// Sent as per_page, and also used as the end-of-list test: a page shorter than this is taken
    /// as the last.
    /// </summary>
    private const int PageSize = 100;
    /// <summary>
    /// Together with PageSize this caps the walk at 2,000 forwards (20 × 100); past that FindAsync
    /// throws instead of reporting a miss.
    /// </summary>
    private const int MaxPages = 20;
    /// <summary>
    /// Longest destination TryRule accepts, counted after trimming.
    /// </summary>
    private const int MaxAddressLength = 254;
    /// <summary>
    /// Longest mailbox TrySource accepts, counted after trimming and lowercasing.
    /// </summary>
    private const int MaxMailboxLength = 64;
    private readonly GandiApiClient _api;

    public GandiEmailForwarding(GandiApiClient api)
    {
        ArgumentNullException.ThrowIfNull(api);
        _api = api;
    }

    public async Task<OperationResult<RegistrarRefusalReason>> AddAsync(
        GandiCall call, string fqdn, RegistrarEmailForwardingRule rule, CancellationToken ct)
    {
        // Invalid input is refused before any request reaches the registrar.
        if (!TryRule(fqdn, rule, out var source, out var destination) || source is null || destination is null)
        {
            return OperationResult<RegistrarRefusalReason>.Refused(RegistrarRefusalReason.UnsupportedOperation);
        }

        var lookup = await FindAsync(call, fqdn, source, ct);
        if (lookup.Failure is not null)
        {
            return lookup.Failure;
        }

        var current = lookup.Forward?.Destinations ?? Array.Empty<string>();
        if (lookup.Forward is null)
        {
            return await CreateAsync(call, fqdn, source, destination, ct);
        }
        if (current.Contains(destination, StringComparer.OrdinalIgnoreCase))
        {
            return OperationResult<RegistrarRefusalReason>.AlreadyDone();
        }

        // The PUT carries the full list, with existing destinations kept in order and the new one
        // last.
        return await PutAsync(call, fqdn, source, [.. current, destination], ct);
    }

    public async Task<OperationResult<RegistrarRefusalReason>> UpdateAsync(
        GandiCall call, string fqdn, RegistrarEmailForwardingRule rule, CancellationToken ct)
    {
        if (!TryRule(fqdn, rule, out var source, out var destination) || source is null || destination is null)
        {
            return OperationResult<RegistrarRefusalReason>.Refused(RegistrarRefusalReason.UnsupportedOperation);
        }

        var lookup = await FindAsync(call, fqdn, source, ct);
        if (lookup.Failure is not null)
        {
            return lookup.Failure;
        }
        if (lookup.Forward is null)
        {
            return await CreateAsync(call, fqdn, source, destination, ct);
        }
        var current = lookup.Forward.Destinations ?? Array.Empty<string>();
        // This counts as already done only when the single destination matches. A forward holding
        // [a, b] updated to a still gets a PUT of [a], which drops b.
        if (current.Count == 1 && string.Equals(current[0], destination, StringComparison.OrdinalIgnoreCase))
        {
            return OperationResult<RegistrarRefusalReason>.AlreadyDone();
        }

        // Update replaces the whole destination set with this one address.
        return await PutAsync(call, fqdn, source, [destination], ct);
    }

    public async Task<OperationResult<RegistrarRefusalReason>> DeleteAsync(
        GandiCall call, string fqdn, string? sourceText, CancellationToken ct)
    {
        // The source is checked with the same rules as for add and update.
        var source = TrySource(fqdn, sourceText);
        if (source is null)
        {
            return OperationResult<RegistrarRefusalReason>.Refused(RegistrarRefusalReason.UnsupportedOperation);
        }
        var lookup = await FindAsync(call, fqdn, source, ct);
        if (lookup.Failure is not null)
        {
            return lookup.Failure;
        }
        // When no forward matches, no DELETE is sent.
        if (lookup.Forward is null)
        {
            return OperationResult<RegistrarRefusalReason>.AlreadyDone();
        }

        // The path uses the normalised, lowercased mailbox, not the text the caller gave.
        var reply = await _api.SendAsync(call, GandiRequest.Delete("v5", "email", "forwards", fqdn, source), ct);
        // A 404 here means the forward was already gone when the DELETE arrived, so it is reported
        // as already done.
        return GandiReplies.IsNotFound(reply)
            ? OperationResult<RegistrarRefusalReason>.AlreadyDone()
            : GandiReplies.Written(reply, RegistrarRefusalReason.UnsupportedOperation);
    }

    /// <summary>
    /// Pages the domain's forwards until one named <paramref name="source"/>. The
    /// page cap exists because a domain this plugin cannot enumerate in bounded
    /// work is not walked without end.
    /// </summary>
    private async Task<GandiForwardLookup> FindAsync(
        GandiCall call, string fqdn, string source, CancellationToken ct)
    {
        // Pages are numbered from 1.
        for (var page = 1; page <= MaxPages; page++)
        {
            var reply = await _api.SendAsync(
                call,
                GandiRequest.Get("v5", "email", "forwards", fqdn)
                    .WithQuery("page", page.ToString(CultureInfo.InvariantCulture))
                    .WithQuery("per_page", PageSize.ToString(CultureInfo.InvariantCulture)),
                ct);
            // An error reply ends the walk, and its failure is handed back to the caller
            // unchanged.
            if (GandiReplies.ActionFailure(reply) is { } failure)
            {
                return new GandiForwardLookup(null, failure);
            }
            var forwards = reply.Read<List<GandiForward>>();
            var found = forwards.FirstOrDefault(
                forward => string.Equals(MailboxOf(forward.Source, fqdn), source, StringComparison.OrdinalIgnoreCase));
            // A full page with no hit moves on to the next page. For example, with 250 forwards
            // the pages hold 100, 100 and 50, so a miss returns on page 3.
            if (found is not null || forwards.Count < PageSize)
            {
                return new GandiForwardLookup(found, null);
            }
        }
        // Reached only when all 20 pages came back full without a hit.
        throw new GandiApiException("The domain has more forwards than the plugin reads.");
    }

    private async Task<OperationResult<RegistrarRefusalReason>> CreateAsync(
        GandiCall call, string fqdn, string source, string destination, CancellationToken ct)
    {
        var reply = await _api.SendAsync(
            call,
            GandiRequest.Post("v5", "email", "forwards", fqdn)
                .WithBody(new GandiForward(source, [destination])),
            ct);
        return GandiReplies.Written(reply, RegistrarRefusalReason.UnsupportedOperation);
    }

    private async Task<OperationResult<RegistrarRefusalReason>> PutAsync(
        GandiCall call, string fqdn, string source, IReadOnlyList<string> destinations, CancellationToken ct)
    {
        var reply = await _api.SendAsync(
            call,
            GandiRequest.Put("v5", "email", "forwards", fqdn, source)
                .WithBody(new GandiForwardDestinations(destinations)),
            ct);
        return GandiReplies.Written(reply, RegistrarRefusalReason.UnsupportedOperation);
    }

    private static bool TryRule(
        string fqdn, RegistrarEmailForwardingRule rule, out string? source, out string? destination)
    {
        source = TrySource(fqdn, rule.Source);
        // The destination is trimmed but keeps its case.
        destination = rule.Destination?.Trim();
        // at is -1 when there is no destination or no '@', and only the first '@' is checked.
        var at = destination?.IndexOf('@', StringComparison.Ordinal) ?? -1;
        // For example, "a@b" passes, while "@b", "a@" and "a b@c" are rejected.
        if (destination is null
            || destination.Length > MaxAddressLength
            || at <= 0
            || at == destination.Length - 1
            || destination.Any(c => char.IsControl(c) || char.IsWhiteSpace(c)))
        {
            destination = null;
        }
        return source is not null && destination is not null;
    }

    private static string? TrySource(string fqdn, string? value)
    {
        var mailbox = MailboxOf(value, fqdn);
        if (string.IsNullOrEmpty(mailbox) || mailbox.Length > MaxMailboxLength)
        {
            return null;
        }
        // The check runs on the lowercased mailbox. Only ASCII letters, digits and - _ . + * are
        // allowed, so any remaining '@' rejects it.
        return mailbox.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_' or '.' or '+' or '*')
            ? mailbox
            : null;
    }

    /// <summary>
    /// The mailbox half, tolerating it given bare and given with the addressed
    /// domain after an at. The match is the whole domain or nothing, so a sibling
    /// named by extension is not this one.
    /// </summary>
    private static string? MailboxOf(string? value, string fqdn)
    {
        // Lowercasing here makes both callers compare lowercase mailboxes.
        var text = value?.Trim().ToLowerInvariant();
        if (string.IsNullOrEmpty(text))
        {
            return null;
        }
        var at = text.LastIndexOf('@');
        if (at < 0)
        {
            return text;
        }
        // The domain half is compared ordinally against fqdn exactly as it was passed in.
        return string.Equals(text[(at + 1)..], fqdn, StringComparison.Ordinal) ? text[..at] : null;
    }
}

/// <summary>
/// The matching forward, or the registrar's refusal to have answered -
/// <c>Forward</c> is absent when the domain holds none under that source.
/// </summary>
internal sealed record GandiForwardLookup(
    GandiForward? Forward,
    OperationResult<RegistrarRefusalReason>? Failure);
