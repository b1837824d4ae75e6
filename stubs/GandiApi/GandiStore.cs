// Stand-in for Gandi's v5 API: the settings it runs with and the state it keeps in memory while it runs.
using System.Text.Json.Serialization;

namespace GandiApi;

/// <summary>The "Gandi" settings section: the token and organization accepted, the currency and the price table.</summary>
public sealed class StandInSettings
{
    public string Token { get; set; } = string.Empty;

    public string OrganizationId { get; set; } = string.Empty;

    public string Currency { get; set; } = "EUR";

    public Dictionary<string, TldPrice> Prices { get; set; } = [];
}

/// <summary>The yearly prices of one TLD before taxes.</summary>
public sealed class TldPrice
{
    public decimal Create { get; set; }

    public decimal Renew { get; set; }

    public decimal Transfer { get; set; }
}

public sealed record Contact(
    string? Type, string? Given, string? Family, string? Orgname, string? Email, string? Phone,
    string? Streetaddr, string? City, string? Zip, string? State, string? Country, bool? DataObfuscated);

public sealed record Contacts(Contact? Owner, Contact? Admin, Contact? Tech, Contact? Bill);

public sealed record OwnerUpdate(string? Country, string? Email, string? Streetaddr, string? City, string? Zip, string? State, string? Phone);

public sealed record CreateDomain(
    string? Fqdn, Contact? Owner, Contact? Admin, Contact? Tech, Contact? Bill, int Duration, List<string>? Nameservers);

public sealed record TransferIn(
    string? Fqdn, string? Authinfo, Contact? Owner, Contact? Admin, Contact? Tech, Contact? Bill, int Duration);

public sealed record DurationBody(int Duration);

public sealed record NameserversBody(List<string>? Nameservers);

public sealed record TransferLock([property: JsonPropertyName("clientTransferProhibited")] bool ClientTransferProhibited);

public sealed record Autorenew(bool Enabled);

public sealed record RrsetBody(List<string>? RrsetValues, int? RrsetTtl);

public sealed record Rrset(string RrsetName, string RrsetType, int RrsetTtl, List<string> RrsetValues);

public sealed record Forward(string? Source, List<string>? Destinations);

/// <summary>A domain held by the organization.</summary>
public sealed class HeldDomain
{
    public required string Fqdn { get; init; }

    public DateTimeOffset CreatedAt { get; init; }

    public DateTimeOffset RegistryEndsAt { get; set; }

    public required string Authinfo { get; init; }

    public List<string> Status { get; } = [];

    public bool Autorenew { get; set; }

    public required List<string> Nameservers { get; set; }

    public bool LiveDns { get; set; }

    public required Contacts Contacts { get; set; }

    /// <summary>The LiveDNS rrsets, keyed on lowercase name and uppercase type.</summary>
    public SortedDictionary<string, Rrset> Records { get; } = new(StringComparer.Ordinal);

    public List<Forward> Forwards { get; } = [];

    /// <summary>The domain as GET /v5/domain/domains/{fqdn} shows it.</summary>
    public object Info() => new
    {
        fqdn = Fqdn,
        dates = new { created_at = CreatedAt, registry_ends_at = RegistryEndsAt },
        authinfo = Authinfo,
        status = Status,
        autorenew = new { enabled = Autorenew },
        nameservers = Nameservers,
    };
}

/// <summary>Everything the stand-in holds; every handler works inside its gate.</summary>
public sealed class GandiStore
{
    /// <summary>The nameservers of Gandi's LiveDNS, given to a domain that moves to it.</summary>
    public static readonly IReadOnlyList<string> LiveDnsNameservers = ["ns-1.livedns.standin", "ns-2.livedns.standin", "ns-3.livedns.standin"];

    public SemaphoreSlim Gate { get; } = new(1, 1);

    public Dictionary<string, HeldDomain> Domains { get; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Transfers in that were asked and are still pending, by name.</summary>
    public Dictionary<string, TransferIn> Transfers { get; } = new(StringComparer.OrdinalIgnoreCase);
}
