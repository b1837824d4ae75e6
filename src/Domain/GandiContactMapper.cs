using Hostpanel.Sdk.Plugins.Registrar;
using Renrelia.Plugins.Gandi.Api.Wire;

namespace Renrelia.Plugins.Gandi.Domain;

/// <summary>Translates the panel's contact model to the Gandi holder contact and back.
/// The Gandi WHOIS owner is an individual or a company, decided by the organization: present means company.
/// A contact outside the Gandi schema (over-long or control-carrying member, a country that is not a
/// two-letter code, missing phone) is refused, so it never reaches a shared contact or a registration.</summary>
internal static class GandiContactMapper
{
    private const string Individual = "individual";

    private const string Company = "company";

    /// <summary>The Gandi member-contact schema caps a text member at 255 characters.</summary>
    private const int MaxMemberLength = 255;

    /// <summary>
    /// The checks run before anything is built, so mapped stays null on every false return. The
    /// country is validated first because the subdivision code below is built from it.
    /// </summary>
    public static bool TryToGandi(RegistrarContact contact, bool? hideFromWhois, out GandiContact? mapped)
    {
        ArgumentNullException.ThrowIfNull(contact);
        mapped = null;
        // For example, " fr " becomes "FR". "France" or "F1" is refused.
        var country = contact.Country?.Trim().ToUpperInvariant();
        if (country is not { Length: 2 } || !country.All(char.IsAsciiLetterUpper))
        {
            return false;
        }

        // A structured phone number takes precedence. A blank free-text phone counts as missing.
        var phone = contact.PhoneNumber?.ToEpp() ?? Clean(contact.Phone);
        if (phone == null)
        {
            return false;
        }

        string[] required = [contact.FirstName, contact.LastName, contact.Email,
            contact.Address1, contact.City, contact.PostalCode];
        if (required.Any(string.IsNullOrWhiteSpace))
        {
            return false;
        }

        // Phone is checked here in its final form. Organization, Address2 and State are optional,
        // but they still fall under the 255-character and control-character limits.
        if (new[]
            {
                contact.FirstName, contact.LastName, contact.Email, contact.Address1, contact.City,
                contact.PostalCode, contact.Organization, contact.Address2, contact.State, phone,
            }.Any(value => value is { Length: > MaxMemberLength }
                            || (value != null && value.Any(char.IsControl))))
        {
            return false;
        }

        if (!contact.Email.Contains('@', StringComparison.Ordinal))
        {
            return false;
        }

        // A whitespace-only organization cleans to null, so the owner becomes an individual, not a
        // company with a blank name.
        var organization = Clean(contact.Organization);
        mapped = new GandiContact(
            organization == null ? Individual : Company,
            contact.FirstName.Trim(),
            contact.LastName.Trim(),
            organization,
            contact.Email.Trim(),
            phone,
            JoinStreet(contact.Address1, contact.Address2),
            contact.City.Trim(),
            contact.PostalCode.Trim(),
            ToSubdivision(country, contact.State),
            country,
            hideFromWhois);
        return true;
    }

    /// <summary>The panel contact a Gandi holder contact reads back as.</summary>
    public static RegistrarContact FromGandi(GandiContact contact)
    {
        ArgumentNullException.ThrowIfNull(contact);
        // Address2 is read back as null because the outbound mapping folds it into StreetAddr.
        // State comes back as the subdivision code, e.g. "FR-IDF".
        return new RegistrarContact(
            contact.Given ?? string.Empty,
            contact.Family ?? string.Empty,
            Clean(contact.OrgName),
            contact.Email ?? string.Empty,
            contact.Phone ?? string.Empty,
            contact.StreetAddr ?? string.Empty,
            null,
            contact.City ?? string.Empty,
            contact.State ?? string.Empty,
            contact.Zip ?? string.Empty,
            contact.Country ?? string.Empty);
    }

    /// <summary>True when every written contact member matches, trimmed and exact on presence; the email and
    /// the country are compared case-insensitively, the other members exactly.</summary>
    public static bool SameDetails(GandiContact? left, GandiContact? right)
    {
        // Two nulls count as equal. A single null never matches a contact.
        if (left is null || right is null)
        {
            return left is null && right is null;
        }

        return Same(left.Given, right.Given)
               && Same(left.Family, right.Family)
               && Same(left.OrgName, right.OrgName)
               && string.Equals(left.Email?.Trim(), right.Email?.Trim(), StringComparison.OrdinalIgnoreCase)
               && Same(left.Phone, right.Phone)
               && Same(left.StreetAddr, right.StreetAddr)
               && Same(left.City, right.City)
               && Same(left.Zip, right.Zip)
               && Same(left.State, right.State)
               && string.Equals(left.Country?.Trim(), right.Country?.Trim(), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Blank and null compare equal, and surrounding spaces are ignored. Case still matters.
    /// </summary>
    private static bool Same(string? left, string? right) => string.Equals(Clean(left), Clean(right), StringComparison.Ordinal);

    private static string? Clean(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>The Gandi subdivision code form ("<country>-<part>", uppercase part); a state of any other
    /// form is omitted, never guessed.</summary>
    private static string? ToSubdivision(string country, string? state)
    {
        var code = Clean(state)?.ToUpperInvariant();
        if (code == null)
        {
            return null;
        }

        // For country "FR", "fr-idf" becomes "FR-IDF" and "idf" becomes "FR-IDF". "Ile de France"
        // and a bare "FR-" give null.
        if (code.StartsWith(country + "-", StringComparison.Ordinal))
        {
            return code.Length > 3 && code[3..].All(char.IsAsciiLetterOrDigit) ? code : null;
        }

        return code.Length <= 3 && code.All(char.IsAsciiLetterOrDigit) ? country + "-" + code : null;
    }

    private static string? JoinStreet(string line1, string? line2)
    {
        var second = Clean(line2);
        // For example, "1 Main St" and "Apt 2" become "1 Main St, Apt 2".
        return second == null ? line1.Trim() : line1.Trim() + ", " + second;
    }
}
