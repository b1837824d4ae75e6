/*
 * Maps single DNS records onto Gandi LiveDNS, which stores a zone as sets grouped by name and
 * type, each holding a list of values and one TTL. Every record operation first calls
 * ZoneStateAsync, which reads the domain's LiveDNS state and returns a refusal unless the domain
 * is on managed LiveDNS. Only after that does any record request go out. Add, update and delete
 * are read-modify-write on one set: ReadSetAsync fetches it, the value list is edited in memory,
 * and then PutSetAsync writes the whole set back, or the set is created by POST or removed by
 * DELETE. Calls that find the target state already in place report AlreadyDone instead of writing.
 */
using System.Globalization;
using System.Net;
using Renrelia.Plugins.Gandi.Api;
using Renrelia.Plugins.Gandi.Api.Wire;
using Renrelia.Plugins.Gandi.Domain;
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Registrar;
using Hostpanel.Sdk.Plugins.Results;

namespace Renrelia.Plugins.Gandi.Operations;

/// <summary>
/// LiveDNS records of a domain's managed DNS zone.
/// </summary>
internal sealed class GandiLiveDns
{
    /// <summary>
    /// This is both a path segment of the record endpoints and the value the domain's LiveDNS state
    /// reports when managed LiveDNS is on; ZoneStateAsync and SetManagementAsync compare against it
    /// ordinally.
    /// </summary>
    private const string LiveDnsCurrent = "livedns";
    /// <summary>
    /// Together with MaxPages this caps a zone read at 50 pages of 100 sets, 5000 sets in all.
    /// </summary>
    private const int PageSize = 100;
    private const int MaxPages = 50;

    private readonly GandiApiClient _api;

    public GandiLiveDns(GandiApiClient api)
    {
        ArgumentNullException.ThrowIfNull(api);
        _api = api;
    }

    /// <summary>
    /// Reads every record of the zone, reassembled from Gandi's grouped per-type storage.
    /// </summary>
    public async Task<ValueResult<IReadOnlyList<RegistrarDnsRecord>, RegistrarRefusalReason>> GetRecordsAsync(
        GandiCall call, string fqdn, CancellationToken ct)
    {
        // A non-null zone state is a refusal. NotFound and NotSupported keep their outcome, and
        // any other outcome becomes Refused with its reason, or PanelRefusedRequest when it
        // carries none.
        var zone = await ZoneStateAsync(call, fqdn, ct);
        if (zone != null)
        {
            return zone.Outcome switch
            {
                PanelOperationOutcome.NotFound => ValueResult<IReadOnlyList<RegistrarDnsRecord>, RegistrarRefusalReason>.NotFound(),
                PanelOperationOutcome.NotSupported => ValueResult<IReadOnlyList<RegistrarDnsRecord>, RegistrarRefusalReason>.NotSupported(),
                _ => ValueResult<IReadOnlyList<RegistrarDnsRecord>, RegistrarRefusalReason>.Refused(
                    zone.Reason ?? RegistrarRefusalReason.PanelRefusedRequest),
            };
        }

        var records = new List<RegistrarDnsRecord>();
        // Pages are numbered from 1, and a page with fewer than PageSize sets ends the read. For
        // example, 230 sets arrive as 100, 100 and 30, so the loop returns on page 3. A zone of
        // exactly 100 sets needs a second, empty page to finish.
        for (var page = 1; page <= MaxPages; page++)
        {
            var request = GandiRequest.Get("v5", LiveDnsCurrent, "domains", fqdn, "records")
                .WithQuery("page", page.ToString(CultureInfo.InvariantCulture))
                .WithQuery("per_page", PageSize.ToString(CultureInfo.InvariantCulture));

            var reply = await _api.SendAsync(call, request, ct);
            // Unlike the single-set reads, no status other than 200 is mapped to an outcome here;
            // the read throws instead.
            if (reply.Status != HttpStatusCode.OK)
            {
                throw GandiReplies.Unexpected(reply);
            }

            var sets = reply.Read<List<GandiRrset>>();
            // GandiDnsValue.FromGandi flattens each set into zero or more records, in page order.
            records.AddRange(sets.SelectMany(GandiDnsValue.FromGandi));
            if (sets.Count < PageSize)
            {
                return ValueResult<IReadOnlyList<RegistrarDnsRecord>, RegistrarRefusalReason>.Done(records);
            }
        }

        // This is reached only when all 50 pages came back full, so the read throws rather than
        // return a partial list.
        throw new GandiApiException("The LiveDNS zone has more records than the plugin reads.");
    }

    /// <summary>
    /// Adds a record, creating its grouped set when it has no name of that type yet.
    /// </summary>
    public async Task<OperationResult<RegistrarRefusalReason>> AddAsync(
        GandiCall call, string fqdn, RegistrarDnsRecord record, CancellationToken ct)
    {
        // A record that cannot be converted to a set key and value string is refused before any
        // request is sent, including the zone state lookup.
        if (!GandiDnsValue.TryToGandi(record, out var key, out var value) || key is null || value is null)
        {
            return OperationResult<RegistrarRefusalReason>.Refused(RegistrarRefusalReason.DomainRenewFailed);
        }

        var zone = await ZoneStateAsync(call, fqdn, ct);
        if (zone != null)
        {
            return zone;
        }

        // A null TTL from TtlOf leaves an existing set's TTL as it is; see AddValueAsync.
        return await AddValueAsync(call, fqdn, key, value, GandiDnsValue.TtlOf(record), ct);
    }

    /// <summary>
    /// Updates a record, detaching it from its old set and into its new one when its type changed.
    /// </summary>
    public async Task<OperationResult<RegistrarRefusalReason>> UpdateAsync(
        GandiCall call, string fqdn, RegistrarDnsRecord current, RegistrarDnsRecord updated, CancellationToken ct)
    {
        if (!GandiDnsValue.TryToGandi(current, out var oldKey, out var oldValue) || oldKey is null || oldValue is null
            || !GandiDnsValue.TryToGandi(updated, out var newKey, out var newValue) || newKey is null || newValue is null)
        {
            return OperationResult<RegistrarRefusalReason>.Refused(RegistrarRefusalReason.DomainRenewFailed);
        }

        var zone = await ZoneStateAsync(call, fqdn, ct);
        if (zone != null)
        {
            return zone;
        }

        // When the keys compare equal, the value is swapped inside one set with at most one write.
        if (oldKey == newKey)
        {
            return await ReplaceValueAsync(
                call, fqdn, oldKey, oldValue, newValue, GandiDnsValue.TtlOf(updated), ct);
        }

        // For a changed key, the new value is added before the old one is removed. A failure
        // between the two steps therefore leaves the record in both sets rather than in neither.
        var added = await AddValueAsync(call, fqdn, newKey, newValue, GandiDnsValue.TtlOf(updated), ct);
        if (added.Outcome is not (PanelOperationOutcome.Done or PanelOperationOutcome.AlreadyDone))
        {
            return added;
        }

        var detached = await RemoveValueAsync(call, fqdn, oldKey, oldValue, ct);
        if (detached.Outcome is not (PanelOperationOutcome.Done or PanelOperationOutcome.AlreadyDone))
        {
            return detached;
        }

        // The result is Done when either step wrote something. It is AlreadyDone only when both
        // steps found their target state already in place.
        return added.Outcome == PanelOperationOutcome.AlreadyDone && detached.Outcome == PanelOperationOutcome.AlreadyDone
            ? OperationResult<RegistrarRefusalReason>.AlreadyDone()
            : OperationResult<RegistrarRefusalReason>.Done();
    }

    /// <summary>
    /// Removes a record, emptying its whole set when it was the set's only value.
    /// </summary>
    public async Task<OperationResult<RegistrarRefusalReason>> DeleteAsync(
        GandiCall call, string fqdn, RegistrarDnsRecord record, CancellationToken ct)
    {
        if (!GandiDnsValue.TryToGandi(record, out var key, out var value) || key is null || value is null)
        {
            return OperationResult<RegistrarRefusalReason>.Refused(RegistrarRefusalReason.DomainRenewFailed);
        }

        var zone = await ZoneStateAsync(call, fqdn, ct);
        if (zone != null)
        {
            return zone;
        }

        // Removing a value that is not there reports AlreadyDone, not NotFound.
        return await RemoveValueAsync(call, fqdn, key, value, ct);
    }

    /// <summary>
    /// Switches managed LiveDNS on. Turning it off is not supported.
    /// </summary>
    public async Task<OperationResult<RegistrarRefusalReason>> SetManagementAsync(
        GandiCall call, string fqdn, bool enabled, CancellationToken ct)
    {
        // The state is read here directly, not through ZoneStateAsync, because a domain off
        // LiveDNS is what this method acts on rather than a refusal.
        var state = await _api.SendAsync(
            call, GandiRequest.Get("v5", "domain", "domains", fqdn, LiveDnsCurrent), ct);
        var failure = GandiReplies.ActionFailure(state);
        if (failure != null)
        {
            return failure;
        }

        var engaged = string.Equals(state.Read<GandiLiveDnsState>().Current, LiveDnsCurrent, StringComparison.Ordinal);
        // When the domain is already in the asked state, nothing is sent, whether the request was
        // to turn it on or off.
        if (engaged == enabled)
        {
            return OperationResult<RegistrarRefusalReason>.AlreadyDone();
        }

        if (!enabled)
        {
            return OperationResult<RegistrarRefusalReason>.NotSupported();
        }

        // A POST to the domain's livedns endpoint switches managed LiveDNS on.
        var reply = await _api.SendAsync(
            call, GandiRequest.Post("v5", "domain", "domains", fqdn, LiveDnsCurrent), ct);
        return GandiReplies.Written(reply, RegistrarRefusalReason.PanelRefusedRequest);
    }

    /// <summary>
    /// The refusal that keeps record management off a domain without managed LiveDNS, or null when
    /// the domain is on it.
    /// </summary>
    private async Task<OperationResult<RegistrarRefusalReason>?> ZoneStateAsync(
        GandiCall call, string fqdn, CancellationToken ct)
    {
        // A non-null ActionFailure result is returned as the refusal itself; otherwise the reply
        // body is read as the state.
        var state = await _api.SendAsync(call, GandiRequest.Get("v5", "domain", "domains", fqdn, LiveDnsCurrent), ct);
        var failure = GandiReplies.ActionFailure(state);
        if (failure != null)
        {
            return failure;
        }

        // Any current value other than exactly livedns, compared case-sensitively, makes record
        // calls NotSupported.
        return string.Equals(state.Read<GandiLiveDnsState>().Current, LiveDnsCurrent, StringComparison.Ordinal)
            ? null
            : OperationResult<RegistrarRefusalReason>.NotSupported();
    }

    /// <summary>
    /// Adds one value under its grouped name and type, creating the set when it does not exist yet.
    /// </summary>
    private async Task<OperationResult<RegistrarRefusalReason>> AddValueAsync(
        GandiCall call, string fqdn, GandiRrsetKey key, string value, int? ttl, CancellationToken ct)
    {
        // A null set means no value of this name and type exists yet, so the set is created with
        // the single value.
        var set = await ReadSetAsync(call, fqdn, key, ct);
        if (set == null)
        {
            var created = await _api.SendAsync(
                call,
                Record(GandiRequest.Post, fqdn, key)
                    .WithBody(new GandiRrsetValues([value], ttl)),
                ct);
            // On creation, a 201 is Done and a 200 is reported as AlreadyDone. Other statuses are
            // mapped by GandiReplies.Written.
            return created.Status switch
            {
                HttpStatusCode.OK => OperationResult<RegistrarRefusalReason>.AlreadyDone(),
                HttpStatusCode.Created => OperationResult<RegistrarRefusalReason>.Done(),
                _ => GandiReplies.Written(created, RegistrarRefusalReason.DomainRenewFailed),
            };
        }

        var values = set.Values ?? [];
        // A value that is already present counts as done only when the TTL would not change too; a
        // null ttl means keep the set's TTL.
        if (values.Contains(value, StringComparer.Ordinal) && (ttl is null || ttl == set.Ttl))
        {
            return OperationResult<RegistrarRefusalReason>.AlreadyDone();
        }

        // The value is filtered out and appended once, so it ends up last and never appears twice.
        // For example, [a, b] plus c becomes [a, b, c], and [a, b] plus b with a new TTL becomes
        // [a, b].
        var stretched = values.Where(existing => !string.Equals(existing, value, StringComparison.Ordinal))
            .Concat([value])
            .ToList();
        // The whole list is written back, so a change made to the set between the read and this
        // write is overwritten.
        return await PutSetAsync(call, fqdn, key, stretched, ttl ?? set.Ttl, ct);
    }

    /// <summary>
    /// Swaps one value inside its own set, blind to whether an earlier failed attempt already wrote part.
    /// </summary>
    private async Task<OperationResult<RegistrarRefusalReason>> ReplaceValueAsync(
        GandiCall call, string fqdn, GandiRrsetKey key, string oldValue, string newValue, int? ttl, CancellationToken ct)
    {
        var set = await ReadSetAsync(call, fqdn, key, ct);
        var values = set?.Values ?? [];
        var holdsOld = values.Contains(oldValue, StringComparer.Ordinal);
        var holdsNew = values.Contains(newValue, StringComparer.Ordinal);

        // When neither value is present, the record to update is gone and NotFound is returned
        // with no write.
        if (set == null || (!holdsOld && !holdsNew))
        {
            return OperationResult<RegistrarRefusalReason>.NotFound();
        }

        // This is already done when the new value is present, the old one is absent or identical,
        // and the TTL would not change; a retry after an earlier attempt that wrote lands here.
        if (holdsNew && (!holdsOld || oldValue == newValue) && (ttl is null || ttl == set.Ttl))
        {
            return OperationResult<RegistrarRefusalReason>.AlreadyDone();
        }

        // Both old and new values are dropped, then the new one is appended once. For example, [a,
        // b, c] with b replaced by d gives [a, c, d], and a set holding both b and d also ends
        // with a single d.
        var replaced = values.Where(existing => existing != oldValue && existing != newValue)
            .Concat([newValue])
            .ToList();
        return await PutSetAsync(call, fqdn, key, replaced, ttl ?? set.Ttl, ct);
    }

    /// <summary>
    /// Takes one value out of its set, deleting the whole set with its last value.
    /// </summary>
    private async Task<OperationResult<RegistrarRefusalReason>> RemoveValueAsync(
        GandiCall call, string fqdn, GandiRrsetKey key, string value, CancellationToken ct)
    {
        var set = await ReadSetAsync(call, fqdn, key, ct);
        var values = set?.Values ?? [];
        // A missing set or missing value reports AlreadyDone, so repeating a delete succeeds.
        if (set == null || !values.Contains(value, StringComparer.Ordinal))
        {
            return OperationResult<RegistrarRefusalReason>.AlreadyDone();
        }

        var remaining = values.Where(existing => !string.Equals(existing, value, StringComparison.Ordinal)).ToList();
        // When other values remain, the set is rewritten with them and keeps its current TTL.
        if (remaining.Count > 0)
        {
            return await PutSetAsync(call, fqdn, key, remaining, set.Ttl, ct);
        }

        var reply = await _api.SendAsync(call, Record(GandiRequest.Delete, fqdn, key), ct);
        // Removing the last value deletes the whole set, and a not-found reply counts as Done
        // because the set is absent either way.
        return reply.IsSuccess || GandiReplies.IsNotFound(reply)
            ? OperationResult<RegistrarRefusalReason>.Done()
            : GandiReplies.Written(reply, RegistrarRefusalReason.DomainRenewFailed);
    }

    /// <summary>
    /// Reads one grouped set, or null when no record of that name and type exists.
    /// </summary>
    private async Task<GandiRrset?> ReadSetAsync(GandiCall call, string fqdn, GandiRrsetKey key, CancellationToken ct)
    {
        var reply = await _api.SendAsync(
            call, Record(GandiRequest.Get, fqdn, key), ct);
        // Not-found maps to null so callers can tell an absent set from a failed read, which
        // throws.
        if (GandiReplies.IsNotFound(reply))
        {
            return null;
        }

        if (reply.Status != HttpStatusCode.OK)
        {
            throw GandiReplies.Unexpected(reply);
        }

        return reply.Read<GandiRrset>();
    }

    /// <summary>
    /// Writes one grouped set back in full, values and TTL together.
    /// </summary>
    private async Task<OperationResult<RegistrarRefusalReason>> PutSetAsync(
        GandiCall call, string fqdn, GandiRrsetKey key, IReadOnlyList<string> values, int? ttl, CancellationToken ct)
    {
        var reply = await _api.SendAsync(
            call,
            Record(GandiRequest.Put, fqdn, key)
                .WithBody(new GandiRrsetValues(values, ttl)),
            ct);
        return GandiReplies.Written(reply, RegistrarRefusalReason.DomainRenewFailed);
    }

    /// <summary>
    /// The endpoint of one grouped set.
    /// </summary>
    private static GandiRequest Record(Func<string[], GandiRequest> start, string fqdn, GandiRrsetKey key)
    {
        // start is one of GandiRequest's Get, Post, Put or Delete builders, so one endpoint serves
        // every verb; name and type become the last two path segments after records.
        return start(["v5", LiveDnsCurrent, "domains", fqdn, "records", key.Name, key.Type]);
    }
}
