/*
 * Pins down the plug-in's rules behind the jobs. It checks which check wins when several inputs
 * are bad and that refusals and no-change answers send no writes. It also covers how the guard
 * logs and rethrows a failed call, how GandiApiClient turns statuses into exceptions or replies,
 * and the AlreadyDone and NotSupported branches. Most tests prove "no write" by asserting that
 * Sent is empty or holds only GETs.
 */
using System.Net;
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Http;
using Hostpanel.Sdk.Plugins.Registrar;
using Renrelia.Plugins.Gandi.Api;
using static Renrelia.Plugins.Gandi.Tests.GandiFake;

namespace Renrelia.Plugins.Gandi.Tests;

/// <summary>The plug-in's own order of checks, its guard, the API client's status rules and the operations'
/// branches that the jobs rest on.</summary>
public class PluginRuleTests
{
    /// <summary>
    /// The same panel contact the jobs use, with no state.
    /// </summary>
    private static readonly RegistrarContact Ada = JobTests.Contact;

    /// <summary>
    /// Each row fixes one more input. A key other than Token wins over a bad name. A good key with
    /// a bad name wins over a bad nameserver. Only a good name leaves the nameserver refusal. None
    /// of the rows sends a request.
    /// </summary>
    [Theory]
    [InlineData("bad key", "-bad-.com", "ns1.example.net", RegistrarRefusalReason.CredentialsMissing)]
    [InlineData(Token, "-bad-.com", "bad ns", RegistrarRefusalReason.BadDomainName)]
    [InlineData(Token, "example.com", "bad ns", RegistrarRefusalReason.BadNameserver)]
    public async Task Register_checks_credentials_then_the_name_then_the_nameservers(string key, string name, string nameserver, RegistrarRefusalReason reason)
    {
        var gandi = new GandiFake();

        var result = await gandi.Plugin().RegisterAsync(new(Connection with { ApiKey = key }, name, [nameserver], 1, Ada, null, false), default);

        Assert.Equal(reason, result.Reason);
        Assert.Empty(gandi.Sent);
    }

    [Fact]
    public async Task The_name_checks_answer_per_job_and_SetNameservers_checks_its_list_first()
    {
        var plugin = new GandiFake().Plugin();
        // "a..com" has an empty label, so it fails the name checks.
        var badName = new RegistrarDomain("a..com");

        // Each job reports the bad name its own way: availability is Done with reason InvalidName,
        // transfer is refused as TransferRefused, and WHOIS is NotFound.
        var availability = await plugin.CheckAvailabilityAsync(new(Connection, "a..com"), default);
        Assert.Equal(RegistrarAvailabilityReason.InvalidName, availability.Value!.Reason);
        Assert.Equal(RegistrarRefusalReason.TransferRefused, (await plugin.TransferAsync(new(Connection, "a..com", [], 1, Ada, null, false, "c"), default)).Reason);
        Assert.Equal(PanelOperationOutcome.NotFound, (await plugin.GetWhoisAsync(new(Connection, "a..com"), default)).Outcome);
        // GetEppCode checks credentials before the name, since a null key turns NotFound into
        // CredentialsMissing.
        Assert.Equal(PanelOperationOutcome.NotFound, (await plugin.GetEppCodeAsync(new(Connection, badName), default)).Outcome);
        Assert.Equal(RegistrarRefusalReason.CredentialsMissing, (await plugin.GetEppCodeAsync(new(Connection with { ApiKey = null }, badName), default)).Reason);
        // SetNameservers checks its list before credentials: a bad entry is reported even without
        // a key.
        Assert.Equal(RegistrarRefusalReason.BadNameserver,
            (await plugin.SetNameserversAsync(new(Connection with { ApiKey = null }, ExampleCom, ["bad ns"]), default)).Reason);
    }

    [Fact]
    public async Task Guard_logs_a_call_that_did_not_complete_and_rethrows_it()
    {
        var logger = new ListLogger();
        // The 500 reply makes the client throw; the guard logs the job name and status, and the
        // GandiApiException still reaches the caller with status 500.
        var gandi = new GandiFake().On("GET", "/v5/domain/domains/example.com", HttpStatusCode.InternalServerError);

        var thrown = await Assert.ThrowsAsync<GandiApiException>(() => gandi.Plugin(logger).GetEppCodeAsync(new(Connection, ExampleCom), default));

        Assert.Equal(500, thrown.StatusCode);
        Assert.Contains(logger.Messages, m => m.StartsWith("Gandi GetEppCodeAsync did not complete (status 500", StringComparison.Ordinal));
    }

    /// <summary>
    /// Calls the client directly rather than through a job; GandiRequest.Get("v5", "x") resolves to
    /// the path /v5/x that the routes below answer.
    /// </summary>
    private static Task<GandiReply> Send(GandiFake gandi) =>
        new GandiApiClient(gandi, new PluginHttp(TimeProvider.System), new GandiEndpoint(), GandiClientOptions.Default)
            .SendAsync(new GandiCall(Connection, new GandiCredentials(Token, null)), GandiRequest.Get("v5", "x"), default);

    /// <summary>
    /// Too many requests (429), server failures, and the 301 and 302 redirects all throw with the
    /// status code kept.
    /// </summary>
    [Theory]
    [InlineData(429)]
    [InlineData(500)]
    [InlineData(503)]
    [InlineData(301)]
    [InlineData(302)]
    public async Task GandiApiClient_throws_on_busy_failed_and_redirect_statuses(int status)
    {
        var thrown = await Assert.ThrowsAsync<GandiApiException>(() => Send(new GandiFake().On("GET", "/v5/x", (HttpStatusCode)status)));

        Assert.Equal(status, thrown.StatusCode);
    }

    /// <summary>
    /// Other statuses come back as replies: a 303 keeps its total of 5, a 404 has no total, and a
    /// Total-Count of -1 reads as no total.
    /// </summary>
    [Theory]
    [InlineData(303, 5L, 5L)]
    [InlineData(404, null, null)]
    [InlineData(200, -1L, null)]
    public async Task GandiApiClient_returns_other_replies_with_their_total_count(int status, long? header, long? total)
    {
        var fake = new GandiFake().On("GET", "/v5/x", (HttpStatusCode)status, "{}", header);

        var reply = await Send(fake);

        Assert.Equal((HttpStatusCode)status, reply.Status);
        Assert.Equal(total, reply.TotalCount);
    }

    /// <summary>
    /// Only a 401 counts as a denial; a 404 or a 502 is a connection failure.
    /// </summary>
    [Theory]
    [InlineData(HttpStatusCode.Unauthorized, PanelConnectionOutcome.AuthenticationFailed)]
    [InlineData(HttpStatusCode.NotFound, PanelConnectionOutcome.ConnectionFailed)]
    [InlineData(HttpStatusCode.BadGateway, PanelConnectionOutcome.ConnectionFailed)]
    public async Task TestConnection_tells_a_denial_from_a_failure(HttpStatusCode status, PanelConnectionOutcome outcome)
    {
        var gandi = new GandiFake().On("GET", "/v5/domain/domains", status);

        Assert.Equal(outcome, (await gandi.Plugin().TestConnectionAsync(new(Connection), default)).Outcome);
    }

    /// <summary>
    /// A 400 from the check means an invalid name and still completes as Done with that reason,
    /// while a 403 is refused as access denied with no value.
    /// </summary>
    [Theory]
    [InlineData(HttpStatusCode.BadRequest, PanelOperationOutcome.Done, null)]
    [InlineData(HttpStatusCode.Forbidden, PanelOperationOutcome.Refused, RegistrarRefusalReason.AccessDenied)]
    public async Task CheckAvailability_maps_an_invalid_name_and_a_denial(HttpStatusCode status, PanelOperationOutcome outcome, RegistrarRefusalReason? reason)
    {
        var gandi = new GandiFake().On("GET", "/v5/domain/check", status, "{}");

        var result = await gandi.Plugin().CheckAvailabilityAsync(new(Connection, "example.com"), default);

        Assert.Equal(outcome, result.Outcome);
        Assert.Equal(reason, result.Reason);
        Assert.Equal(status == HttpStatusCode.BadRequest ? RegistrarAvailabilityReason.InvalidName : null, result.Value?.Reason);
    }

    [Fact]
    public async Task Register_answers_a_held_name_without_ordering_again_and_refuses_a_stopped_creation()
    {
        // The held fake finds the domain already registered; the stopped fake has no domain (404)
        // but a creation whose step is "error".
        var held = new GandiFake().On("GET", "/v5/domain/domains/example.com", HttpStatusCode.OK, JobTests.DomainInfo);
        var stopped = new GandiFake().On("GET", "/v5/domain/domains/example.com/createstatus", HttpStatusCode.OK, """{"step":"error"}""");
        RegistrarRegisterContext context = new(Connection, "example.com", [], 1, Ada, null, false);

        var again = await held.Plugin().RegisterAsync(context, default);
        var refused = await stopped.Plugin().RegisterAsync(context, default);

        // The held domain answers AlreadyDone with its registry expiry, and the stopped creation
        // is refused as failed; neither posts an order.
        Assert.Equal(PanelOperationOutcome.AlreadyDone, again.Outcome);
        Assert.Equal(DateTimeOffset.Parse("2027-01-02T00:00:00Z"), again.Value!.ExpiresAt);
        Assert.Equal(PanelOperationOutcome.Refused, refused.Outcome);
        Assert.Equal(RegistrarRefusalReason.RegistrationFailed, refused.Reason);
        Assert.DoesNotContain(held.Sent.Concat(stopped.Sent), sent => sent.Method == "POST");
    }

    /// <summary>
    /// Zero years is refused as not allowed even though the order route would accept it; 409, 402
    /// and 422 replies map to a failed registration, missing credit and not-allowed years.
    /// </summary>
    [Theory]
    [InlineData(0, HttpStatusCode.Accepted, RegistrarRefusalReason.YearsNotAllowed)]
    [InlineData(1, HttpStatusCode.Conflict, RegistrarRefusalReason.RegistrationFailed)]
    [InlineData(1, HttpStatusCode.PaymentRequired, RegistrarRefusalReason.InsufficientCredit)]
    [InlineData(1, HttpStatusCode.UnprocessableEntity, RegistrarRefusalReason.YearsNotAllowed)]
    public async Task Register_maps_the_order_refusals(int years, HttpStatusCode status, RegistrarRefusalReason reason)
    {
        var gandi = new GandiFake().On("POST", "/v5/domain/domains", status, "{}");

        var result = await gandi.Plugin().RegisterAsync(new(Connection, "example.com", [], years, Ada, null, false), default);

        Assert.Equal(reason, result.Reason);
    }

    [Fact]
    public async Task Transfer_refuses_a_blank_code_and_an_unmappable_registrant_before_any_call()
    {
        var gandi = new GandiFake();
        var plugin = gandi.Plugin();

        // A code of only spaces trims to empty and is refused as invalid auth; a three-letter
        // country cannot be mapped and is refused as an invalid registrant.
        var blank = await plugin.TransferAsync(new(Connection, "example.com", [], 1, Ada, null, false, "  "), default);
        var registrant = await plugin.TransferAsync(new(Connection, "example.com", [], 1, Ada with { Country = "GBR" }, null, false, "c"), default);

        Assert.Equal(RegistrarRefusalReason.AuthInvalid, blank.Reason);
        Assert.Equal(RegistrarRefusalReason.InvalidRegistrant, registrant.Reason);
        Assert.Empty(gandi.Sent);
    }

    [Fact]
    public async Task Renew_counts_an_expiry_already_moved_on_as_renewed()
    {
        var gandi = new GandiFake().On("GET", "/v5/domain/domains/example.com", HttpStatusCode.OK, JobTests.DomainInfo);

        // The held expiry 2027-01-02 is later than the expected 2026-01-02, so the renewal has
        // already happened and no POST is sent.
        var result = await gandi.Plugin().RenewAsync(new(Connection, ExampleCom, 1, DateTimeOffset.Parse("2026-01-02T00:00:00Z")), default);

        Assert.Equal(PanelOperationOutcome.AlreadyDone, result.Outcome);
        Assert.DoesNotContain(gandi.Sent, sent => sent.Method == "POST");
    }

    [Fact]
    public async Task Domain_settings_answer_already_set_without_writing()
    {
        // Every held value already matches the request: nameservers "NS2.example.net" and
        // "ns1.example.net." equal the requested pair once case, trailing dot and order are
        // ignored.
        var gandi = new GandiFake()
            .On("GET", "/v5/domain/domains/example.com/nameservers", HttpStatusCode.OK, """["NS2.example.net","ns1.example.net."]""")
            .On("GET", "/v5/domain/domains/example.com", HttpStatusCode.OK, JobTests.DomainInfo)
            .On("GET", "/v5/domain/domains/example.com/contacts", HttpStatusCode.OK, JobTests.HeldContacts);
        var plugin = gandi.Plugin();

        Assert.Equal(PanelOperationOutcome.AlreadyDone, (await plugin.SetNameserversAsync(new(Connection, ExampleCom, ["ns1.example.net", "ns2.example.net"]), default)).Outcome);
        // The held status has no lock and auto-renew is off, matching the false asked for in both
        // cases.
        Assert.Equal(PanelOperationOutcome.AlreadyDone, (await plugin.SetRegistrarLockAsync(new(Connection, ExampleCom, false), default)).Outcome);
        Assert.Equal(PanelOperationOutcome.AlreadyDone, (await plugin.SetAutoRenewAsync(new(Connection, ExampleCom, false), default)).Outcome);
        // A state of "lnd" matches the held "GB-LND", so the contact counts as unchanged.
        Assert.Equal(PanelOperationOutcome.AlreadyDone,
            (await plugin.SetContactAsync(new(Connection, ExampleCom, Ada with { State = "lnd" }, null), default)).Outcome);
        Assert.All(gandi.Sent, sent => Assert.Equal("GET", sent.Method));
    }

    [Fact]
    public async Task Domain_settings_refuse_a_renamed_owner_and_an_overlong_nameserver_list()
    {
        var gandi = new GandiFake().On("GET", "/v5/domain/domains/example.com/contacts", HttpStatusCode.OK, JobTests.HeldContacts);
        var plugin = gandi.Plugin();
        // Builds ns1.example.net through ns14.example.net, a list of fourteen.
        var fourteen = Enumerable.Range(1, 14).Select(i => $"ns{i}.example.net").ToList();

        // Changing the owner's first name is refused as Rejected, and fourteen nameservers are
        // refused as InvalidNameservers, with no write either way.
        Assert.Equal(RegistrarRefusalReason.Rejected, (await plugin.SetContactAsync(new(Connection, ExampleCom, Ada with { FirstName = "Augusta" }, null), default)).Reason);
        Assert.Equal(RegistrarRefusalReason.InvalidNameservers, (await plugin.SetNameserversAsync(new(Connection, ExampleCom, fourteen), default)).Reason);
        Assert.All(gandi.Sent, sent => Assert.Equal("GET", sent.Method));
    }

    [Fact]
    public async Task Dns_records_need_LiveDns_and_turning_it_off_is_not_supported()
    {
        // With the domain on "other" DNS, record jobs are NotSupported, and switching management
        // off answers AlreadyDone, matching the held state.
        var gandi = new GandiFake().On("GET", "/v5/domain/domains/example.com/livedns", HttpStatusCode.OK, """{"current":"other"}""");
        var plugin = gandi.Plugin();
        var record = new RegistrarDnsRecord(null, RegistrarDnsRecordType.A, "www", "192.0.2.1", 0, null);

        Assert.Equal(PanelOperationOutcome.NotSupported, (await plugin.GetDnsRecordsAsync(new(Connection, ExampleCom), default)).Outcome);
        Assert.Equal(PanelOperationOutcome.NotSupported, (await plugin.AddDnsRecordAsync(new(Connection, ExampleCom, record), default)).Outcome);
        Assert.Equal(PanelOperationOutcome.AlreadyDone, (await plugin.SetDnsManagementAsync(new(Connection, ExampleCom, false), default)).Outcome);
        // A TTL of 5 is refused before any write.
        Assert.Equal(RegistrarRefusalReason.DomainRenewFailed,
            (await plugin.AddDnsRecordAsync(new(Connection, ExampleCom, record with { Ttl = 5 }), default)).Reason);
        Assert.All(gandi.Sent, sent => Assert.Equal("GET", sent.Method));
    }

    [Fact]
    public async Task Dns_writes_keep_the_set_and_its_ttl()
    {
        // The held www A set has two values and a TTL of 600.
        var gandi = new GandiFake()
            .On("GET", "/v5/domain/domains/example.com/livedns", HttpStatusCode.OK, """{"current":"livedns"}""")
            .On("GET", "/v5/livedns/domains/example.com/records/www/A", HttpStatusCode.OK,
                """{"rrset_name":"www","rrset_type":"A","rrset_ttl":600,"rrset_values":["192.0.2.1","192.0.2.2"]}""")
            .On("PUT", "/v5/livedns/domains/example.com/records/www/A", HttpStatusCode.OK, "{}");
        var plugin = gandi.Plugin();
        var record = new RegistrarDnsRecord(null, RegistrarDnsRecordType.A, "www", "192.0.2.1", 0, null);

        var present = await plugin.AddDnsRecordAsync(new(Connection, ExampleCom, record), default);
        var replaced = await plugin.UpdateDnsRecordAsync(new(Connection, ExampleCom, record, record with { Value = "192.0.2.3" }), default);

        Assert.Equal(PanelOperationOutcome.AlreadyDone, present.Outcome);
        Assert.Equal(PanelOperationOutcome.Done, replaced.Outcome);
        Assert.Equal("""{"rrset_values":["192.0.2.2","192.0.2.3"],"rrset_ttl":600}""",
            gandi.Single("PUT", "/v5/livedns/domains/example.com/records/www/A").Body);
    }

    /// <summary>
    /// Each row has one fault: a destination with nothing after "@", a source in another domain
    /// than example.com, or a source with a space. All are refused before any request.
    /// </summary>
    [Theory]
    [InlineData("info", "a@", RegistrarRefusalReason.UnsupportedOperation)]
    [InlineData("info@example.org", "a@x.org", RegistrarRefusalReason.UnsupportedOperation)]
    [InlineData("in fo", "a@x.org", RegistrarRefusalReason.UnsupportedOperation)]
    public async Task Forwarding_refuses_a_rule_it_cannot_write(string source, string destination, RegistrarRefusalReason reason)
    {
        var gandi = new GandiFake();

        var result = await gandi.Plugin().AddEmailForwardingRuleAsync(new(Connection, ExampleCom, new(source, destination)), default);

        Assert.Equal(reason, result.Reason);
        Assert.Empty(gandi.Sent);
    }

    [Fact]
    public async Task Forwarding_adds_a_destination_to_a_held_forward_and_deletes_a_missing_one_as_done()
    {
        // The held forward "info" has one destination.
        var gandi = new GandiFake()
            .On("GET", "/v5/email/forwards/example.com", HttpStatusCode.OK, """[{"source":"info","destinations":["a@x.org"]}]""")
            .On("PUT", "/v5/email/forwards/example.com/info", HttpStatusCode.OK, "{}");
        var plugin = gandi.Plugin();

        var added = await plugin.AddEmailForwardingRuleAsync(new(Connection, ExampleCom, new("info", "b@x.org")), default);
        var same = await plugin.AddEmailForwardingRuleAsync(new(Connection, ExampleCom, new("INFO", "A@x.org")), default);
        var missing = await plugin.DeleteEmailForwardingRuleAsync(new(Connection, ExampleCom, "sales"), default);

        Assert.Equal(PanelOperationOutcome.Done, added.Outcome);
        Assert.Equal("""{"destinations":["a@x.org","b@x.org"]}""", gandi.Single("PUT", "/v5/email/forwards/example.com/info").Body);
        Assert.Equal(PanelOperationOutcome.AlreadyDone, same.Outcome);
        Assert.Equal(PanelOperationOutcome.AlreadyDone, missing.Outcome);
    }

    [Fact]
    public async Task Pricing_skips_a_refused_tld_and_a_blank_setting_offers_none()
    {
        // Every check answers 400, so com is skipped and the result is an empty list. With no
        // pricingTlds setting, pricing is NotSupported, and "c m" is refused as PricingFailed.
        var gandi = new GandiFake().On("GET", "/v5/domain/check", HttpStatusCode.BadRequest, "{}");

        var skipped = await gandi.Plugin(pricingTlds: "com").GetTldPricingAsync(new(Connection), default);
        var none = await gandi.Plugin().GetTldPricingAsync(new(Connection), default);
        var bad = await gandi.Plugin(pricingTlds: "c m").GetTldPricingAsync(new(Connection), default);

        Assert.Empty(skipped.Value!);
        Assert.Equal(PanelOperationOutcome.NotSupported, none.Outcome);
        Assert.Equal(RegistrarRefusalReason.PricingFailed, bad.Reason);
    }
}
