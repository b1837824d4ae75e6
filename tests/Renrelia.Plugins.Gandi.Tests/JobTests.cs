/*
 * Runs each registrar job once through the plug-in on a GandiFake, the way the panel would call
 * it. Each test registers the replies the job should meet, calls the job, and checks the outcome
 * together with the exact path, query and JSON body the plug-in sent. Routes left unregistered
 * answer 404, which several jobs below take as "not there yet". PluginRuleTests reuses the domain
 * and contact fixtures declared here.
 */
using System.Net;
using System.Text.Json;
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Registrar;
using static Renrelia.Plugins.Gandi.Tests.GandiFake;

namespace Renrelia.Plugins.Gandi.Tests;

/// <summary>One test a job, through the plug-in as the panel creates it.</summary>
public class JobTests
{
    /// <summary>
    /// Held domain info: created 2025-01-02, registry expiry 2027-01-02, authinfo EPP-1, no status
    /// flags so the transfer lock is off, and auto-renew off. The empty status array is the only
    /// "[]" in the string, which lets tests turn the lock on with Replace.
    /// </summary>
    internal const string DomainInfo =
        """{"fqdn":"example.com","dates":{"created_at":"2025-01-02T00:00:00Z","registry_ends_at":"2027-01-02T00:00:00Z"},"authinfo":"EPP-1","status":[],"autorenew":{"enabled":false}}""";

    /// <summary>
    /// One held contact reused for all four roles; unlike Contact, it carries a state, which
    /// GetContact reads back.
    /// </summary>
    private const string HeldAda =
        """{"type":"individual","given":"Ada","family":"Lovelace","email":"ada@example.org","phone":"+44.2071234567","streetaddr":"12 St James Sq","city":"London","zip":"SW1Y 4JH","state":"GB-LND","country":"GB"}""";

    /// <summary>
    /// The doubled dollar sign makes {{HeldAda}} the interpolation hole while single braces stay
    /// literal JSON, giving four identical role objects.
    /// </summary>
    internal const string HeldContacts = $$"""{"owner":{{HeldAda}},"admin":{{HeldAda}},"tech":{{HeldAda}},"bill":{{HeldAda}}}""";

    /// <summary>
    /// The panel-side form of the held contact; it matches HeldAda except that its state is null.
    /// </summary>
    internal static readonly RegistrarContact Contact =
        new("Ada", "Lovelace", null, "ada@example.org", "+44.2071234567", "12 St James Sq", null, "London", null, "SW1Y 4JH", "GB");

    /// <summary>
    /// This record's TTL is 0; the DNS writes below keep the held set's TTL of 600 instead.
    /// </summary>
    private static readonly RegistrarDnsRecord WwwA = new(null, RegistrarDnsRecordType.A, "www", "192.0.2.1", 0, null);

    /// <summary>
    /// The null-forgiving Body! means a request with no body makes JsonDocument.Parse throw rather
    /// than yield an element.
    /// </summary>
    internal static JsonElement Body(SentRequest sent) =>
        JsonDocument.Parse(sent.Body!).RootElement;

    /// <summary>
    /// DNS record jobs first read which DNS service the domain uses; "livedns" lets them go on,
    /// while "other" gives NotSupported in PluginRuleTests.
    /// </summary>
    private static GandiFake OnLiveDns() =>
        new GandiFake().On("GET", "/v5/domain/domains/example.com/livedns", HttpStatusCode.OK, """{"current":"livedns"}""");

    [Fact]
    public async Task CheckAvailability_reads_the_products_entry_for_the_name()
    {
        // The check reply carries one product entry for the name, and its status "available" sets
        // Available.
        var gandi = new GandiFake().On("GET", "/v5/domain/check", HttpStatusCode.OK,
            """{"currency":"EUR","products":[{"name":"example.com","process":"create","status":"available","prices":[]}]}""");

        // The name is normalized before the call: "Example.COM." is lowercased and loses its
        // trailing dot, giving the query ?name=example.com.
        var result = await gandi.Plugin().CheckAvailabilityAsync(new(Connection, "Example.COM."), default);

        Assert.Equal(PanelOperationOutcome.Done, result.Outcome);
        Assert.True(result.Value!.Available);
        Assert.Equal("?name=example.com", gandi.Single("GET", "/v5/domain/check").Query);
    }

    [Fact]
    public async Task Register_orders_the_name_with_its_contacts_and_folded_nameservers()
    {
        // A 202 Accepted reply to the order makes the result Pending rather than finished.
        var gandi = new GandiFake().On("POST", "/v5/domain/domains", HttpStatusCode.Accepted, "{}");

        var result = await gandi.Plugin().RegisterAsync(
            new(Connection, "example.com", ["NS1.Example.net.", "ns1.example.net", "ns2.example.net"], 2, Contact, null, true), default);

        Assert.Equal(PanelOperationOutcome.Done, result.Outcome);
        Assert.True(result.Value!.Pending);
        var body = Body(gandi.Single("POST", "/v5/domain/domains"));
        Assert.Equal(2, body.GetProperty("duration").GetInt32());
        Assert.Equal("""["ns1.example.net","ns2.example.net"]""", body.GetProperty("nameservers").GetRawText());
        Assert.Equal("Ada", body.GetProperty("bill").GetProperty("given").GetString());
        Assert.True(body.GetProperty("owner").GetProperty("data_obfuscated").GetBoolean());
    }

    [Fact]
    public async Task Transfer_orders_the_transfer_with_the_trimmed_code_and_cancel_is_not_supported()
    {
        var gandi = new GandiFake().On("POST", "/v5/domain/transferin", HttpStatusCode.Accepted, "{}");
        var plugin = gandi.Plugin();

        // The code " X7-code " is sent trimmed as authinfo.
        var result = await plugin.TransferAsync(new(Connection, "example.com", [], 1, Contact, null, false, " X7-code "), default);
        // Cancel answers NotSupported without another POST to the transfer-in route, since that
        // POST is still seen exactly once.
        var cancel = await plugin.CancelTransferAsync(new(Connection, ExampleCom), default);

        Assert.Equal(PanelOperationOutcome.Done, result.Outcome);
        var body = Body(gandi.Single("POST", "/v5/domain/transferin"));
        Assert.Equal("X7-code", body.GetProperty("authinfo").GetString());
        Assert.Equal("example.com", body.GetProperty("fqdn").GetString());
        Assert.Equal(PanelOperationOutcome.NotSupported, cancel.Outcome);
    }

    [Fact]
    public async Task Renew_adds_the_years()
    {
        // Renew reads the domain first and only then posts the renewal.
        var gandi = new GandiFake()
            .On("GET", "/v5/domain/domains/example.com", HttpStatusCode.OK, DomainInfo)
            .On("POST", "/v5/domain/domains/example.com/renew", HttpStatusCode.Accepted, "{}");

        // The expected expiry equals the held registry_ends_at of 2027-01-02, so the renewal is
        // still due, and the 3 years go out as duration.
        var result = await gandi.Plugin().RenewAsync(new(Connection, ExampleCom, 3, DateTimeOffset.Parse("2027-01-02T00:00:00Z")), default);

        Assert.Equal(PanelOperationOutcome.Done, result.Outcome);
        Assert.Equal(3, Body(gandi.Single("POST", "/v5/domain/domains/example.com/renew")).GetProperty("duration").GetInt32());
    }

    [Fact]
    public async Task CheckDomainActive_counts_a_pending_transfer()
    {
        // Only the transfer-in lookup is routed, so any other lookup gets 404; a transfer-in that
        // is found makes the domain count as pending.
        var gandi = new GandiFake().On("GET", "/v5/domain/transferin/example.com", HttpStatusCode.OK, "{}");

        var result = await gandi.Plugin().CheckDomainActiveAsync(new(Connection, ExampleCom), default);

        Assert.Equal(PanelOperationOutcome.Done, result.Outcome);
        Assert.True(result.Value!.Pending);
    }

    [Fact]
    public async Task InitiateOutgoingTransfer_clears_the_transfer_lock()
    {
        // Replacing "[]" turns the held status into ["clientTransferProhibited"], a locked domain,
        // which the job unlocks with a PATCH of false.
        var gandi = new GandiFake()
            .On("GET", "/v5/domain/domains/example.com", HttpStatusCode.OK, DomainInfo.Replace("[]", """["clientTransferProhibited"]"""))
            .On("PATCH", "/v5/domain/domains/example.com/status", HttpStatusCode.OK, "{}");

        var result = await gandi.Plugin().InitiateOutgoingTransferAsync(new(Connection, ExampleCom), default);

        Assert.Equal(PanelOperationOutcome.Done, result.Outcome);
        Assert.Equal("""{"clientTransferProhibited":false}""", gandi.Single("PATCH", "/v5/domain/domains/example.com/status").Body);
    }

    [Fact]
    public async Task GetEppCode_reads_the_authinfo()
    {
        // The EPP code comes straight from authinfo in the domain info, "EPP-1".
        var gandi = new GandiFake().On("GET", "/v5/domain/domains/example.com", HttpStatusCode.OK, DomainInfo);

        var result = await gandi.Plugin().GetEppCodeAsync(new(Connection, ExampleCom), default);

        Assert.Equal("EPP-1", result.Value!.Code);
    }

    [Fact]
    public async Task SetNameservers_replaces_a_different_list()
    {
        // The held list ["ns1.old.net"] differs from the requested one, so the whole new list is
        // PUT; PluginRuleTests shows that a list differing only in case, order or trailing dot is
        // left alone.
        var gandi = new GandiFake()
            .On("GET", "/v5/domain/domains/example.com/nameservers", HttpStatusCode.OK, """["ns1.old.net"]""")
            .On("PUT", "/v5/domain/domains/example.com/nameservers", HttpStatusCode.Accepted, "{}");

        var result = await gandi.Plugin().SetNameserversAsync(new(Connection, ExampleCom, ["ns1.example.net", "ns2.example.net"]), default);

        Assert.Equal(PanelOperationOutcome.Done, result.Outcome);
        Assert.Equal("""{"nameservers":["ns1.example.net","ns2.example.net"]}""",
            gandi.Single("PUT", "/v5/domain/domains/example.com/nameservers").Body);
    }

    [Fact]
    public async Task SetAutoRenew_writes_a_changed_flag()
    {
        // Auto-renew is held off and true is requested, so only the flag is patched.
        var gandi = new GandiFake()
            .On("GET", "/v5/domain/domains/example.com", HttpStatusCode.OK, DomainInfo)
            .On("PATCH", "/v5/domain/domains/example.com/autorenew", HttpStatusCode.OK, "{}");

        var result = await gandi.Plugin().SetAutoRenewAsync(new(Connection, ExampleCom, true), default);

        Assert.Equal(PanelOperationOutcome.Done, result.Outcome);
        Assert.Equal("""{"enabled":true}""", gandi.Single("PATCH", "/v5/domain/domains/example.com/autorenew").Body);
    }

    [Fact]
    public async Task SetWhoisPrivacy_is_not_supported()
    {
        var gandi = new GandiFake();

        var result = await gandi.Plugin().SetWhoisPrivacyAsync(new(Connection, ExampleCom, true), default);

        Assert.Equal(PanelOperationOutcome.NotSupported, result.Outcome);
        // No routes are set, and no request goes out at all.
        Assert.Empty(gandi.Sent);
    }

    [Fact]
    public async Task SetRegistrarLock_sets_the_transfer_lock()
    {
        // The held status has no lock, so asking for the lock sets clientTransferProhibited to
        // true.
        var gandi = new GandiFake()
            .On("GET", "/v5/domain/domains/example.com", HttpStatusCode.OK, DomainInfo)
            .On("PATCH", "/v5/domain/domains/example.com/status", HttpStatusCode.OK, "{}");

        var result = await gandi.Plugin().SetRegistrarLockAsync(new(Connection, ExampleCom, true), default);

        Assert.Equal(PanelOperationOutcome.Done, result.Outcome);
        Assert.Equal("""{"clientTransferProhibited":true}""", gandi.Single("PATCH", "/v5/domain/domains/example.com/status").Body);
    }

    [Fact]
    public async Task GetContact_reads_the_owner()
    {
        var gandi = new GandiFake().On("GET", "/v5/domain/domains/example.com/contacts", HttpStatusCode.OK, HeldContacts);

        var result = await gandi.Plugin().GetContactAsync(new(Connection, ExampleCom), default);

        // The owner is mapped back with its state "GB-LND", the field that Contact leaves null.
        Assert.Equal(
            new RegistrarContact("Ada", "Lovelace", null, "ada@example.org", "+44.2071234567", "12 St James Sq", null, "London", "GB-LND", "SW1Y 4JH", "GB"),
            result.Value);
    }

    [Fact]
    public async Task SetContact_writes_the_owner_details_and_the_roles()
    {
        var gandi = new GandiFake()
            .On("GET", "/v5/domain/domains/example.com/contacts", HttpStatusCode.OK, HeldContacts)
            .On("PUT", "/v5/domain/domains/example.com/contacts/owner", HttpStatusCode.OK, "{}")
            .On("PATCH", "/v5/domain/domains/example.com/contacts", HttpStatusCode.OK, "{}");

        // Only the email changes. The owner is PUT with its details but without a given name. The
        // other roles are PATCHed with the new email, and owner is left out of that body.
        var result = await gandi.Plugin().SetContactAsync(new(Connection, ExampleCom, Contact with { Email = "ada@example.net" }, null), default);

        Assert.Equal(PanelOperationOutcome.Done, result.Outcome);
        var owner = Body(gandi.Single("PUT", "/v5/domain/domains/example.com/contacts/owner"));
        Assert.Equal("ada@example.net", owner.GetProperty("email").GetString());
        Assert.False(owner.TryGetProperty("given", out _));
        var roles = Body(gandi.Single("PATCH", "/v5/domain/domains/example.com/contacts"));
        Assert.False(roles.TryGetProperty("owner", out _));
        Assert.Equal("ada@example.net", roles.GetProperty("tech").GetProperty("email").GetString());
    }

    [Fact]
    public async Task GetWhois_reads_the_dates_and_the_registrant()
    {
        // Replace adds orgname before each "given", so every role, the owner included, carries the
        // organization.
        var gandi = new GandiFake()
            .On("GET", "/v5/domain/domains/example.com", HttpStatusCode.OK, DomainInfo)
            .On("GET", "/v5/domain/domains/example.com/contacts", HttpStatusCode.OK,
                HeldContacts.Replace("\"given\"", "\"orgname\":\"Engines Ltd\",\"given\""));

        var result = await gandi.Plugin().GetWhoisAsync(new(Connection, "example.com"), default);

        // The registrant comes from the owner's orgname, and the two dates come from created_at
        // and registry_ends_at.
        Assert.Equal(
            new RegistrarWhois("Gandi SAS", "Engines Ltd", DateTimeOffset.Parse("2025-01-02T00:00:00Z"), DateTimeOffset.Parse("2027-01-02T00:00:00Z")),
            result.Value);
    }

    [Fact]
    public async Task GetDnsRecords_splits_each_rrset_into_records()
    {
        // One MX set with two values splits into two records: "10 mail.example.com" becomes
        // priority 10 with value mail.example.com, and each record gets the set's TTL of 300 and
        // no id.
        var gandi = OnLiveDns().On("GET", "/v5/livedns/domains/example.com/records", HttpStatusCode.OK,
            """[{"rrset_name":"@","rrset_type":"MX","rrset_ttl":300,"rrset_values":["10 mail.example.com","20 mx2.example.com"]}]""");

        var result = await gandi.Plugin().GetDnsRecordsAsync(new(Connection, ExampleCom), default);

        Assert.Equal(
            [new(null, RegistrarDnsRecordType.Mx, "@", "mail.example.com", 300, 10), new(null, RegistrarDnsRecordType.Mx, "@", "mx2.example.com", 300, 20)],
            result.Value!);
        // The records are requested as page 1 with 100 per page.
        Assert.Equal("?page=1&per_page=100", gandi.Single("GET", "/v5/livedns/domains/example.com/records").Query);
    }

    [Fact]
    public async Task AddDnsRecord_creates_a_missing_set_with_the_quoted_value()
    {
        // The empty host becomes "@", escaped as %40 in the path; no GET route exists for that
        // set, so it reads as missing and is created with POST.
        var gandi = OnLiveDns().On("POST", "/v5/livedns/domains/example.com/records/%40/TXT", HttpStatusCode.Created, "{}");

        var result = await gandi.Plugin().AddDnsRecordAsync(
            new(Connection, ExampleCom, new(null, RegistrarDnsRecordType.Txt, "", "v=spf1 -all", 0, null)), default);

        Assert.Equal(PanelOperationOutcome.Done, result.Outcome);
        Assert.Equal("""{"rrset_values":["\u0022v=spf1 -all\u0022"]}""", gandi.Single("POST", "/v5/livedns/domains/example.com/records/%40/TXT").Body);
    }

    [Fact]
    public async Task UpdateDnsRecord_to_another_name_adds_the_new_set_then_removes_the_old()
    {
        var gandi = OnLiveDns()
            .On("POST", "/v5/livedns/domains/example.com/records/api/A", HttpStatusCode.Created, "{}")
            .On("GET", "/v5/livedns/domains/example.com/records/www/A", HttpStatusCode.OK,
                """{"rrset_name":"www","rrset_type":"A","rrset_ttl":600,"rrset_values":["192.0.2.1"]}""")
            .On("DELETE", "/v5/livedns/domains/example.com/records/www/A", HttpStatusCode.NoContent);

        // The new host "API" is lowercased to "api"; that set is missing, so it is created with
        // POST. The old www set held only the moved value, so it is deleted whole rather than
        // rewritten empty.
        var result = await gandi.Plugin().UpdateDnsRecordAsync(new(Connection, ExampleCom, WwwA, WwwA with { Host = "API" }), default);

        Assert.Equal(PanelOperationOutcome.Done, result.Outcome);
        gandi.Single("POST", "/v5/livedns/domains/example.com/records/api/A");
        gandi.Single("DELETE", "/v5/livedns/domains/example.com/records/www/A");
    }

    [Fact]
    public async Task DeleteDnsRecord_rewrites_the_set_without_the_value()
    {
        var gandi = OnLiveDns()
            .On("GET", "/v5/livedns/domains/example.com/records/www/A", HttpStatusCode.OK,
                """{"rrset_name":"www","rrset_type":"A","rrset_ttl":600,"rrset_values":["192.0.2.1","192.0.2.9"]}""")
            .On("PUT", "/v5/livedns/domains/example.com/records/www/A", HttpStatusCode.OK, "{}");

        var result = await gandi.Plugin().DeleteDnsRecordAsync(new(Connection, ExampleCom, WwwA), default);

        Assert.Equal(PanelOperationOutcome.Done, result.Outcome);
        Assert.Equal("""{"rrset_values":["192.0.2.9"],"rrset_ttl":600}""", gandi.Single("PUT", "/v5/livedns/domains/example.com/records/www/A").Body);
    }

    [Fact]
    public async Task SetDnsManagement_moves_the_domain_to_LiveDns()
    {
        // The domain currently uses "other" DNS, so turning management on POSTs to move it to
        // LiveDNS.
        var gandi = new GandiFake()
            .On("GET", "/v5/domain/domains/example.com/livedns", HttpStatusCode.OK, """{"current":"other"}""")
            .On("POST", "/v5/domain/domains/example.com/livedns", HttpStatusCode.Accepted, "{}");

        var result = await gandi.Plugin().SetDnsManagementAsync(new(Connection, ExampleCom, true), default);

        Assert.Equal(PanelOperationOutcome.Done, result.Outcome);
        gandi.Single("POST", "/v5/domain/domains/example.com/livedns");
    }

    [Fact]
    public async Task GetTldPricing_prices_each_configured_tld_once()
    {
        // One probe reply serves every TLD: a price of 10 per year over durations 1 to 2, in
        // currency "eur".
        var gandi = new GandiFake().On("GET", "/v5/domain/check", HttpStatusCode.OK,
            """{"currency":"eur","products":[{"name":"x","process":"create","status":"available","prices":[{"duration_unit":"y","min_duration":1,"max_duration":2,"price_before_taxes":10,"options":{}}]}]}""");

        // The setting "com, .COM,net" is trimmed, stripped of its leading dot, lowercased and
        // deduplicated into com and net, in that order.
        var result = await gandi.Plugin(pricingTlds: "com, .COM,net").GetTldPricingAsync(new(Connection), default);

        Assert.Equal(["com", "net"], result.Value!.Select(p => p.Tld));
        // The currency is uppercased from "eur", and the yearly 10 is multiplied over the allowed
        // years: 1 gives 10, 2 gives 20.
        Assert.Equal("EUR", result.Value![0].Currency);
        Assert.Equal(new Dictionary<int, decimal> { [1] = 10m, [2] = 20m }, result.Value[0].Registration);
        // Sent[0] is the com probe: a check for a made-up name under the TLD that asks for create,
        // renew and transfer prices.
        Assert.Equal("?name=hostpanel-price-probe-7f3c9a.com&processes=create&processes=renew&processes=transfer", gandi.Sent[0].Query);
    }

    [Fact]
    public async Task TestConnection_reads_one_page_and_the_total_for_the_organization()
    {
        // The domain list reply is empty, but its Total-Count of 7 is what the count reports.
        var gandi = new GandiFake().On("GET", "/v5/domain/domains", HttpStatusCode.OK, "[]", total: 7);

        // The account name loses its braces and is lowercased before it is sent as sharing_id,
        // with per_page=1 so that only one entry is fetched.
        var result = await gandi.Plugin().TestConnectionAsync(
            new(Connection with { AccountName = "{0B9F6A52-3C1D-4E8A-9F27-6D5C4B3A2910}" }), default);

        Assert.Equal(PanelConnectionOutcome.Connected, result.Outcome);
        Assert.Equal(7, result.DomainCount);
        Assert.Equal("?per_page=1&sharing_id=0b9f6a52-3c1d-4e8a-9f27-6d5c4b3a2910", gandi.Single("GET", "/v5/domain/domains").Query);
    }

    [Fact]
    public async Task SetEmailForwarding_is_not_supported()
    {
        // The forwarding on/off switch is NotSupported.
        var result = await new GandiFake().Plugin().SetEmailForwardingAsync(new(Connection, ExampleCom, true), default);

        Assert.Equal(PanelOperationOutcome.NotSupported, result.Outcome);
    }

    [Fact]
    public async Task AddEmailForwardingRule_creates_a_missing_forward()
    {
        var gandi = new GandiFake()
            .On("GET", "/v5/email/forwards/example.com", HttpStatusCode.OK, "[]")
            .On("POST", "/v5/email/forwards/example.com", HttpStatusCode.Created, "{}");

        var result = await gandi.Plugin().AddEmailForwardingRuleAsync(new(Connection, ExampleCom, new("Info@example.com", "ada@example.org")), default);

        Assert.Equal(PanelOperationOutcome.Done, result.Outcome);
        Assert.Equal("""{"source":"info","destinations":["ada@example.org"]}""", gandi.Single("POST", "/v5/email/forwards/example.com").Body);
    }

    [Fact]
    public async Task UpdateEmailForwardingRule_replaces_the_destinations()
    {
        // The held forward has two destinations; an update PUTs only the one given, dropping the
        // others.
        var gandi = new GandiFake()
            .On("GET", "/v5/email/forwards/example.com", HttpStatusCode.OK, """[{"source":"info","destinations":["a@x.org","b@x.org"]}]""")
            .On("PUT", "/v5/email/forwards/example.com/info", HttpStatusCode.OK, "{}");

        var result = await gandi.Plugin().UpdateEmailForwardingRuleAsync(new(Connection, ExampleCom, new("info", "c@x.org")), default);

        Assert.Equal(PanelOperationOutcome.Done, result.Outcome);
        Assert.Equal("""{"destinations":["c@x.org"]}""", gandi.Single("PUT", "/v5/email/forwards/example.com/info").Body);
    }

    [Fact]
    public async Task DeleteEmailForwardingRule_deletes_the_held_forward()
    {
        // The source is held, so it is deleted by name.
        var gandi = new GandiFake()
            .On("GET", "/v5/email/forwards/example.com", HttpStatusCode.OK, """[{"source":"info","destinations":["a@x.org"]}]""")
            .On("DELETE", "/v5/email/forwards/example.com/info", HttpStatusCode.NoContent);

        var result = await gandi.Plugin().DeleteEmailForwardingRuleAsync(new(Connection, ExampleCom, "info"), default);

        Assert.Equal(PanelOperationOutcome.Done, result.Outcome);
        gandi.Single("DELETE", "/v5/email/forwards/example.com/info");
    }
}
