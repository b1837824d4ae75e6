/*
 * Unit tests for the plug-in's pure rules: name and TLD normalization, credential reading, request
 * address building, DNS record conversion in both directions, contact mapping and comparison,
 * pricing mapping, parsing of the TLD setting, and mapping of availability statuses. Each test
 * feeds hand-built inputs to a static helper and compares the exact output. The sample contact
 * comes from JobTests.
 */
using Hostpanel.Sdk.Plugins.Contacts;
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Registrar;
using Renrelia.Plugins.Gandi.Api;
using Renrelia.Plugins.Gandi.Api.Wire;
using Renrelia.Plugins.Gandi.Domain;

namespace Renrelia.Plugins.Gandi.Tests;

/// <summary>The rules under src/Domain and the credentials and address rules under src/Api.</summary>
public class DomainRuleTests
{
    /// <summary>
    /// Accepted names are trimmed, lower-cased and lose their trailing root dot, and a Unicode
    /// label becomes its ASCII-compatible form. A bare TLD, a label that starts with a hyphen, an
    /// empty label, an underscore and an empty string are refused. Because the normalized value is
    /// compared to the expected value, every refusal must also leave the out value null.
    /// </summary>
    [Theory]
    [InlineData("Bücher.DE.", "xn--bcher-kva.de")]
    [InlineData(" example.com ", "example.com")]
    [InlineData("com", null)]
    [InlineData("-bad.com", null)]
    [InlineData("a..com", null)]
    [InlineData("a_b.com", null)]
    [InlineData("", null)]
    public void GandiDomainName_normalizes_registrable_names(string value, string? expected)
    {
        Assert.Equal(expected != null, GandiDomainName.TryNormalizeDomain(value, out var normalized));
        Assert.Equal(expected, normalized);
    }

    /// <summary>
    /// The long name has four labels of 63 characters each, which is the DNS label maximum, plus
    /// ".com". That makes 4×63 + 3 dots + 4 = 259 characters, so only its total length can cause
    /// the refusal.
    /// </summary>
    [Fact]
    public void GandiDomainName_takes_a_single_label_tld_and_refuses_an_overlong_name()
    {
        Assert.True(GandiDomainName.TryNormalizeTld(".COM", out var tld));
        Assert.Equal("com", tld);
        Assert.False(GandiDomainName.TryNormalizeDomain(string.Join('.', Enumerable.Repeat(new string('a', 63), 4)) + ".com", out _));
    }

    /// <summary>
    /// The token is trimmed, and a token that is empty, contains a space or contains a non-ASCII
    /// character is refused. An account name, when one is given, must be a GUID. Its braces are
    /// stripped and it is lower-cased to form the sharing id, so "my-org" fails the whole read. A
    /// failed read leaves the credentials null.
    /// </summary>
    [Theory]
    [InlineData(" pat-1 ", null, true, "pat-1", null)]
    [InlineData("pat 1", null, false, null, null)]
    [InlineData("pat-é", null, false, null, null)]
    [InlineData("pat-1", "{0B9F6A52-3C1D-4E8A-9F27-6D5C4B3A2910}", true, "pat-1", "0b9f6a52-3c1d-4e8a-9f27-6d5c4b3a2910")]
    [InlineData("pat-1", "my-org", false, null, null)]
    [InlineData("", null, false, null, null)]
    public void GandiCredentials_read_the_token_and_the_organization(string token, string? account, bool ok, string? readToken, string? sharingId)
    {
        Assert.Equal(ok, GandiCredentials.TryRead(new RegistrarConnection(token, account, false), out var credentials));
        Assert.Equal(readToken, credentials?.Token);
        Assert.Equal(sharingId, credentials?.SharingId);
    }

    [Fact]
    public void GandiCredentials_refuse_an_overlong_token()
    {
        // A token of 513 characters is refused even though it has no bad characters in it.
        Assert.False(GandiCredentials.TryRead(new RegistrarConnection(new string('a', 513), null, false), out _));
    }

    [Fact]
    public void GandiRequest_escapes_each_segment_and_puts_sharing_id_last()
    {
        // Each segment is escaped on its own, so the "/" inside "a b/c" becomes %2F and does not
        // split the path. The "&" in the query value becomes %26.
        var request = GandiRequest.Get("v5", "a b/c", "x+y").WithQuery("q", "1 2").ForOrganization().WithQuery("r", "&");

        // ForOrganization was called before r was added, yet sharing_id still comes last. Passing
        // a null organization drops sharing_id, and a request that never called ForOrganization
        // gets no sharing_id even when an organization is passed.
        Assert.Equal("v5/a%20b%2Fc/x%2By?q=1%202&r=%26&sharing_id=org", request.RelativeAddress("org"));
        Assert.Equal("v5/a%20b%2Fc/x%2By?q=1%202&r=%26", request.RelativeAddress(null));
        Assert.Equal("v5?q=1", GandiRequest.Get("v5").WithQuery("q", "1").RelativeAddress("org"));
    }

    /// <summary>
    /// Hosts are lower-cased and lose a trailing dot, and an empty host becomes "@". A TTL of 0 or
    /// any value from 300 to 2592000 passes, while 299 and 2592001 fail. MX needs a priority, which
    /// is written before the value ("10 mail.example.com"). A priority above 65535 is refused, and
    /// so is a priority on an A record. A wildcard is allowed only as the leftmost label. TXT text
    /// is quoted, with its quotes and backslashes escaped, unless it is already quoted. Blank TXT
    /// text is refused.
    /// </summary>
    [Theory]
    [InlineData(RegistrarDnsRecordType.A, "www", "192.0.2.1", 0, null, "www", "A", "192.0.2.1")]
    [InlineData(RegistrarDnsRecordType.A, "WWW.", "192.0.2.1", 300, null, "www", "A", "192.0.2.1")]
    [InlineData(RegistrarDnsRecordType.A, "", "192.0.2.1", 2592000, null, "@", "A", "192.0.2.1")]
    [InlineData(RegistrarDnsRecordType.A, "*.a", "192.0.2.1", 0, null, "*.a", "A", "192.0.2.1")]
    [InlineData(RegistrarDnsRecordType.Mx, "@", "mail.example.com", 0, 10, "@", "MX", "10 mail.example.com")]
    [InlineData(RegistrarDnsRecordType.Txt, "@", "hi\"x\\", 0, null, "@", "TXT", "\"hi\\\"x\\\\\"")]
    [InlineData(RegistrarDnsRecordType.Txt, "@", "\"already\"", 0, null, "@", "TXT", "\"already\"")]
    [InlineData(RegistrarDnsRecordType.A, "www", "192.0.2.1", 299, null, null, null, null)]
    [InlineData(RegistrarDnsRecordType.A, "www", "192.0.2.1", 2592001, null, null, null, null)]
    [InlineData(RegistrarDnsRecordType.Mx, "@", "mail.example.com", 0, null, null, null, null)]
    [InlineData(RegistrarDnsRecordType.Srv, "_sip._tcp", "5 5060 sip.example.com", 0, 65536, null, null, null)]
    [InlineData(RegistrarDnsRecordType.A, "www", "192.0.2.1", 0, 10, null, null, null)]
    [InlineData(RegistrarDnsRecordType.A, "a.*", "192.0.2.1", 0, null, null, null, null)]
    [InlineData(RegistrarDnsRecordType.A, "a b", "192.0.2.1", 0, null, null, null, null)]
    [InlineData(RegistrarDnsRecordType.Txt, "@", "  ", 0, null, null, null, null)]
    public void GandiDnsValue_writes_a_record_gandi_can_hold(
        RegistrarDnsRecordType type, string host, string value, int ttl, int? priority, string? name, string? typeName, string? written)
    {
        // A refused record must give a null key and a null value, as the null expectations check.
        // The key pairs the normalized host with the upper-case type name.
        var ok = GandiDnsValue.TryToGandi(new RegistrarDnsRecord(null, type, host, value, ttl, priority), out var key, out var gandiValue);

        Assert.Equal(written != null, ok);
        Assert.Equal(name is null ? null : new GandiRrsetKey(name, typeName!), key);
        Assert.Equal(written, gandiValue);
    }

    [Fact]
    public void GandiDnsValue_reads_priorities_and_txt_quoting_back_and_drops_unreadable_values()
    {
        // For SRV, the first field is read as the priority and the rest becomes the value. "x sip"
        // and "-1 a" have no non-negative priority and are dropped without an error. A null TTL
        // reads back as 0.
        var srv = GandiDnsValue.FromGandi(new GandiRrset("_sip._tcp", "SRV", null, ["10 5 5060 sip.example.com", "x sip", "-1 a"])).ToList();
        // The type is matched without regard to case. A single quoted string is unquoted and
        // unescaped. A value made of several quoted strings, or an unquoted value, is kept exactly
        // as written.
        var txt = GandiDnsValue.FromGandi(new GandiRrset("@", "txt", 300, ["\"hi\\\"x\"", "\"a\" \"b\"", "plain"])).Select(r => r.Value);

        Assert.Equal([new RegistrarDnsRecord(null, RegistrarDnsRecordType.Srv, "_sip._tcp", "5 5060 sip.example.com", 0, 10)], srv);
        Assert.Equal(["hi\"x", "\"a\" \"b\"", "plain"], txt);
        // A record set of a type the panel has no enum value for, here SOA, yields no records at
        // all.
        Assert.Empty(GandiDnsValue.FromGandi(new GandiRrset("@", "SOA", 300, ["x"])));
    }

    private static readonly RegistrarContact Ada = JobTests.Contact;

    [Fact]
    public void GandiContactMapper_builds_the_holder_contact()
    {
        // A non-blank organization makes the contact a company with the name trimmed. The country
        // " fr " becomes "FR", and the state "idf" becomes "FR-IDF". The two address lines are
        // joined with ", ". PhoneNumber(33, "1 23 45") becomes "+33.12345", that is the country
        // code, a dot and the digits without spaces. The true argument ends up in the last field.
        Assert.True(GandiContactMapper.TryToGandi(
            Ada with { Country = " fr ", State = "idf", Organization = " Engines ", Address2 = "Apt 2", PhoneNumber = new PhoneNumber(33, "1 23 45") },
            true,
            out var company));
        Assert.Equal(new GandiContact("company", "Ada", "Lovelace", "Engines", "ada@example.org", "+33.12345",
            "12 St James Sq, Apt 2", "London", "SW1Y 4JH", "FR-IDF", "FR", true), company);

        // A blank organization gives an individual with no organization name. A state that is not
        // a short code, such as "Ile de France", is dropped to null, and the contact is still
        // accepted.
        Assert.True(GandiContactMapper.TryToGandi(Ada with { Organization = "  ", State = "Ile de France" }, null, out var individual));
        Assert.Equal("individual", individual!.Type);
        Assert.Null(individual.OrgName);
        Assert.Null(individual.State);
    }

    /// <summary>
    /// Each contact breaks one rule: a country written as a full name, a country code with a digit,
    /// a blank phone, an email with no "@", an empty city, a line break in an address line, or an
    /// organization of 256 characters.
    /// </summary>
    public static TheoryData<RegistrarContact> Refused() => new()
    {
        Ada with { Country = "France" },
        Ada with { Country = "F1" },
        Ada with { Phone = " " },
        Ada with { Email = "ada.example.org" },
        Ada with { City = "" },
        Ada with { Address2 = "line\nbreak" },
        Ada with { Organization = new string('x', 256) },
    };

    [Theory]
    [MemberData(nameof(Refused))]
    public void GandiContactMapper_refuses_a_contact_outside_the_schema(RegistrarContact contact)
    {
        // A refusal always leaves the mapped contact null, so a caller can't send part of a
        // contact.
        Assert.False(GandiContactMapper.TryToGandi(contact, null, out var mapped));
        Assert.Null(mapped);
    }

    [Fact]
    public void GandiContactMapper_SameDetails_folds_email_and_country_case_only()
    {
        GandiContactMapper.TryToGandi(Ada, null, out var held);

        // The email is compared trimmed and without regard to case, the country without regard to
        // case, and the zip code trimmed. A difference only in the case of the city still counts
        // as a change. A null and a non-null contact differ, while two nulls are the same.
        Assert.True(GandiContactMapper.SameDetails(held, held! with { Email = "ADA@example.org ", Country = "gb", Zip = " SW1Y 4JH" }));
        Assert.False(GandiContactMapper.SameDetails(held, held! with { City = "LONDON" }));
        Assert.False(GandiContactMapper.SameDetails(held, null));
        Assert.True(GandiContactMapper.SameDetails(null, null));
    }

    /// <summary>
    /// Builds one price tier. By default it is yearly, covers 1 to 10 years and has no period
    /// option.
    /// </summary>
    private static GandiCheckPrice Price(decimal amount, int min = 1, int max = 10, string unit = "y", string? period = null) =>
        new(unit, min, max, amount, new GandiPriceOptions(period));

    [Fact]
    public void GandiPricingMapper_multiplies_single_tier_yearly_prices_up_to_ten_years()
    {
        // Only the 2–20 tier at 12 and the 1–2 tier at 99 add to registration. The entries with
        // the "1y" period, the negative amount, the monthly unit and the zero minimum add nothing.
        // The renew tier covers exactly one year, and there is no transfer product. The currency "
        // eur " is trimmed and upper-cased.
        var pricing = GandiPricingMapper.Map("com", new GandiCheckResponse(" eur ",
        [
            new("x", "create", "available", [Price(5, period: "1y"), Price(-1), Price(7, unit: "m"), Price(3, min: 0), Price(12, 2, 20), Price(99, 1, 2)]),
            new("x", "renew", "available", [Price(14, 1, 1)]),
        ]));

        Assert.Equal("EUR", pricing!.Currency);
        // Year 1 can come only from the 1–2 tier, so it costs 99. Years 2 to 10 come from the 2–20
        // tier at 12 per year, so year 3 costs 36. The tier runs to 20 years, but the map stops at
        // ten.
        Assert.Equal(Enumerable.Range(1, 10).ToDictionary(y => y, y => y == 1 ? 99m : 12m * y), pricing.Registration);
        Assert.Equal(new Dictionary<int, decimal> { [1] = 14m }, pricing.Renewal);
        Assert.Empty(pricing.Transfer);
    }

    [Fact]
    public void GandiPricingMapper_gives_nothing_without_currency_or_registration_price()
    {
        // A blank currency gives no pricing. Without a create product it also gives none, even
        // when a renew price exists.
        Assert.Null(GandiPricingMapper.Map("com", new GandiCheckResponse("", [new("x", "create", "available", [Price(1)])])));
        Assert.Null(GandiPricingMapper.Map("com", new GandiCheckResponse("EUR", [new("x", "renew", "available", [Price(1)])])));
    }

    [Theory]
    [InlineData("com, .COM,,net ", true, "com,net")]
    [InlineData("  ", true, "")]
    [InlineData("com,bad tld", false, "")]
    public void GandiPricingTlds_parses_the_setting(string setting, bool ok, string expected)
    {
        // Entries are trimmed, lose a leading dot and are lower-cased, so "com" and ".COM" count
        // as one. Empty entries are skipped, and a blank setting succeeds with an empty list. One
        // invalid TLD fails the whole setting.
        Assert.Equal(ok, GandiPricingTlds.TryParse(setting, out var tlds));
        if (ok)
        {
            Assert.Equal(expected, string.Join(',', tlds));
        }
    }

    [Fact]
    public void GandiPricingTlds_caps_the_distinct_tlds_at_fifty()
    {
        var fifty = string.Join(',', Enumerable.Range(0, 50).Select(i => "t" + i));

        // Fifty distinct TLDs plus a repeat of t0 still pass, because only distinct TLDs count. A
        // fifty-first distinct TLD fails.
        Assert.True(GandiPricingTlds.TryParse(fifty + ",t0", out _));
        Assert.False(GandiPricingTlds.TryParse(fifty + ",t50", out _));
    }

    [Theory]
    [InlineData("available", true, null)]
    [InlineData("unavailable", false, RegistrarAvailabilityReason.NotAvailable)]
    [InlineData("unavailable_premium", false, RegistrarAvailabilityReason.Premium)]
    [InlineData("reserved_corporate", false, RegistrarAvailabilityReason.Restricted)]
    [InlineData("error_invalid", false, RegistrarAvailabilityReason.InvalidName)]
    [InlineData("Available", false, RegistrarAvailabilityReason.UnknownStatus)]
    public void GandiAvailabilityMapper_maps_each_status(string status, bool available, RegistrarAvailabilityReason? reason)
    {
        // Statuses are matched exactly and with case, so "Available" maps to UnknownStatus. Only
        // "available" gives an available result with a null reason.
        var mapped = GandiAvailabilityMapper.Map(new GandiCheckProduct("example.com", "create", status, []));

        Assert.Equal(available, mapped!.Available);
        Assert.Equal(reason, mapped.Reason);
    }

    [Fact]
    public void GandiAvailabilityMapper_leaves_transient_errors_for_later_and_a_missing_entry_as_unknown_tld()
    {
        // A transient error such as error_timeout gives a null result, not an unavailable answer.
        // A product that is missing is reported as unavailable with the UnknownTld reason.
        Assert.Null(GandiAvailabilityMapper.Map(new GandiCheckProduct("example.com", "create", "error_timeout", [])));
        Assert.Equal(RegistrarAvailabilityReason.UnknownTld, GandiAvailabilityMapper.Map(null)!.Reason);
    }
}
