// Stand-in for the hosting panel's SDK (Hostpanel.Sdk): only the members the Gandi plug-in calls.
// Plain records, read from and written to JSON (System.Text.Json, camelCase).
using Hostpanel.Sdk.Plugins.Contacts;
using Hostpanel.Sdk.Plugins.Enums;

namespace Hostpanel.Sdk.Plugins.Registrar;

/// <summary>The registrar account a call is made against.</summary>
public sealed record RegistrarConnection(string? ApiKey, string? AccountName, bool TestMode);

/// <summary>A domain the panel holds.</summary>
public sealed record RegistrarDomain(string Name);

/// <summary>A contact in the panel's model.</summary>
public sealed record RegistrarContact(
    string FirstName,
    string LastName,
    string? Organization,
    string Email,
    string? Phone,
    string Address1,
    string? Address2,
    string City,
    string? State,
    string PostalCode,
    string Country)
{
    /// <summary>The structured phone number, when the panel has one.</summary>
    public PhoneNumber? PhoneNumber { get; init; }
}

/// <summary>The role contacts of a domain; a missing role takes the main contact.</summary>
public sealed record RegistrarRoleContacts(
    RegistrarContact? Admin = null,
    RegistrarContact? Technical = null,
    RegistrarContact? Billing = null)
{
    public RegistrarContact AdminOr(RegistrarContact fallback) => Admin ?? fallback;

    public RegistrarContact TechnicalOr(RegistrarContact fallback) => Technical ?? fallback;

    public RegistrarContact BillingOr(RegistrarContact fallback) => Billing ?? fallback;
}

public sealed record RegistrarAvailability(bool Available)
{
    public RegistrarAvailabilityReason? Reason { get; set; }
}

public sealed record RegistrarOrder(string DomainName, DateTimeOffset? ExpiresAt, bool Pending);

public sealed record RegistrarEppCode(string Code);

public sealed record RegistrarWhois(string Registrar, string Registrant, DateTimeOffset CreatedAt, DateTimeOffset ExpiresAt);

/// <summary>A TLD's prices, each a map of years to the price for that many years.</summary>
public sealed record RegistrarTldPricing(
    string Tld,
    string Currency,
    IReadOnlyDictionary<int, decimal> Registration,
    IReadOnlyDictionary<int, decimal> Transfer,
    IReadOnlyDictionary<int, decimal> Renewal);

public sealed record RegistrarDnsRecord(string? Id, RegistrarDnsRecordType Type, string Host, string Value, int Ttl, int? Priority);

public sealed record RegistrarEmailForwardingRule(string Source, string Destination);

public sealed record RegistrarAvailabilityContext(RegistrarConnection Connection, string DomainName);

public sealed record RegistrarWhoisContext(RegistrarConnection Connection, string DomainName);

public sealed record RegistrarRegisterContext(
    RegistrarConnection Connection,
    string DomainName,
    IReadOnlyList<string> Nameservers,
    int Years,
    RegistrarContact Contact,
    RegistrarRoleContacts? RoleContacts,
    bool WhoisPrivacy)
{
    public RegistrarRoleContacts RoleContacts { get; init; } = RoleContacts ?? new();
}

public sealed record RegistrarTransferContext(
    RegistrarConnection Connection,
    string DomainName,
    IReadOnlyList<string> Nameservers,
    int Years,
    RegistrarContact Contact,
    RegistrarRoleContacts? RoleContacts,
    bool WhoisPrivacy,
    string? EppCode)
{
    public RegistrarRoleContacts RoleContacts { get; init; } = RoleContacts ?? new();
}

public sealed record RegistrarRenewContext(RegistrarConnection Connection, RegistrarDomain Domain, int Years, DateTimeOffset? CurrentExpiresAt);

public sealed record RegistrarDomainContext(RegistrarConnection Connection, RegistrarDomain Domain);

public sealed record RegistrarNameserversContext(RegistrarConnection Connection, RegistrarDomain Domain, IReadOnlyList<string> Nameservers);

public sealed record RegistrarFlagContext(RegistrarConnection Connection, RegistrarDomain Domain, bool Enabled);

public sealed record RegistrarContactContext(
    RegistrarConnection Connection,
    RegistrarDomain Domain,
    RegistrarContact Contact,
    RegistrarRoleContacts? RoleContacts)
{
    public RegistrarRoleContacts RoleContacts { get; init; } = RoleContacts ?? new();
}

public sealed record RegistrarDnsRecordContext(RegistrarConnection Connection, RegistrarDomain Domain, RegistrarDnsRecord Record);

public sealed record RegistrarDnsRecordRemovalContext(RegistrarConnection Connection, RegistrarDomain Domain, RegistrarDnsRecord Record);

public sealed record RegistrarDnsRecordUpdateContext(
    RegistrarConnection Connection,
    RegistrarDomain Domain,
    RegistrarDnsRecord Current,
    RegistrarDnsRecord Updated);

public sealed record RegistrarEmailForwardingRuleContext(RegistrarConnection Connection, RegistrarDomain Domain, RegistrarEmailForwardingRule Rule);

public sealed record RegistrarEmailForwardingRemovalContext(RegistrarConnection Connection, RegistrarDomain Domain, string? Source);

public sealed record RegistrarPricingContext(RegistrarConnection Connection);

public sealed record RegistrarTestConnectionContext(RegistrarConnection Connection);
