using System.Globalization;
using System.Text;
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Registrar;
using Renrelia.Plugins.Gandi.Api.Wire;

namespace Renrelia.Plugins.Gandi.Domain;

/// <summary>The panel-to-Gandi DNS mapping: the TTL range, the per-kind value encoding, and
/// the name and type encoding Gandi uses. A record that cannot be expressed in Gandi's schema
/// (TryToGandi false) is rejected by the caller, never skipped — a silent hole in the zone is the worst outcome.</summary>
internal static class GandiDnsValue
{
    /// <summary>The finite TTL range Gandi accepts (300 seconds to 30 days).</summary>
    public const int MinTtl = 300;

    /// <summary>The maximum TTL Gandi accepts.</summary>
    public const int MaxTtl = 2592000;

    /// <summary>The longest record value accepted.</summary>
    private const int MaxValueLength = 4096;

    /// <summary>The longest owner name accepted.</summary>
    private const int MaxNameLength = 253;

    /// <summary>The apex owner name.</summary>
    private const string Apex = "@";

    /// <summary>The Gandi rrset type name of a panel record type, null when the type has no Gandi equivalent.</summary>
    public static string? TypeName(RegistrarDnsRecordType type) => type switch
    {
        RegistrarDnsRecordType.A => "A",
        RegistrarDnsRecordType.Aaaa => "AAAA",
        RegistrarDnsRecordType.Cname => "CNAME",
        RegistrarDnsRecordType.Mx => "MX",
        RegistrarDnsRecordType.Txt => "TXT",
        RegistrarDnsRecordType.Ns => "NS",
        RegistrarDnsRecordType.Srv => "SRV",
        RegistrarDnsRecordType.Caa => "CAA",
        _ => null,
    };

    /// <summary>The Gandi rrset key and value of a writable panel record, false when the record cannot be
    /// expressed in Gandi's schema; key keyed on type and owner together, case-folded, since one owner
    /// carries several types.</summary>
    public static bool TryToGandi(RegistrarDnsRecord record, out GandiRrsetKey? key, out string? value)
    {
        ArgumentNullException.ThrowIfNull(record);
        key = null;
        value = null;
        var typeName = TypeName(record.Type);
        var name = NormalizeName(record.Host);
        var content = record.Value?.Trim();
        // TTL 0 means the zone default. Any other TTL must lie in 300..2592000. A priority is
        // required for MX and SRV and refused for every other type.
        if (typeName == null || name == null || string.IsNullOrEmpty(content)
            || content.Length > MaxValueLength || content.Any(char.IsControl)
            || record.Ttl is not 0 and (< MinTtl or > MaxTtl)
            || (record.Type is RegistrarDnsRecordType.Mx or RegistrarDnsRecordType.Srv) != record.Priority.HasValue)
        {
            return false;
        }

        // Checked only after the presence rule, so at this point a priority exists only on MX or
        // SRV records.
        if (record.Priority is < 0 or > 65535)
        {
            return false;
        }

        // For example, MX with priority 10 and "mail.example.com" becomes "10 mail.example.com".
        // Content is already trimmed here.
        value = record.Type switch
        {
            RegistrarDnsRecordType.Mx or RegistrarDnsRecordType.Srv
                => record.Priority?.ToString(CultureInfo.InvariantCulture) + " " + content,
            RegistrarDnsRecordType.Txt => Quote(content),
            _ => content,
        };
        key = new GandiRrsetKey(name, typeName);
        return true;
    }

    /// <summary>The explicit TTL a writable record carries; null when the record keeps the default (0).</summary>
    public static int? TtlOf(RegistrarDnsRecord record)
    {
        ArgumentNullException.ThrowIfNull(record);
        // Zero maps to null so the write leaves Gandi's default TTL in place, not an explicit 0.
        return record.Ttl == 0 ? null : record.Ttl;
    }

    /// <summary>The panel records of one fetched rrset: one record per readable value; an rrset of an unknown
    /// type or with no name yields nothing.</summary>
    public static IEnumerable<RegistrarDnsRecord> FromGandi(GandiRrset rrset)
    {
        ArgumentNullException.ThrowIfNull(rrset);
        var type = ParseType(rrset.Type);
        if (type is not { } recordType)
        {
            yield break;
        }

        if (string.IsNullOrEmpty(rrset.Name))
        {
            yield break;
        }

        // Unreadable values are dropped one by one. The other values of the same rrset still yield
        // records.
        foreach (var value in rrset.Values ?? [])
        {
            if (TryRead(recordType, value, out var priority, out var text))
            {
                // The owner name is passed through as Gandi returned it, not normalised. A missing
                // TTL reads back as 0, the default.
                yield return new RegistrarDnsRecord(null, recordType, rrset.Name, text, rrset.Ttl ?? 0, priority);
            }
        }
    }

    /// <summary>The store key of an owner name: the apex key for an empty host or the apex marker, otherwise
    /// the trimmed lowercase name with no trailing dot; null for an over-long name, an empty or over-long
    /// label, or a character other than letters, digits, '-', '.', '_' (a leading wildcard label allowed).</summary>
    public static string? NormalizeName(string? host)
    {
        var folded = string.IsNullOrWhiteSpace(host) ? Apex : host.Trim().TrimEnd('.').ToLowerInvariant();
        if (folded == Apex)
        {
            return Apex;
        }

        if (folded.Length > MaxNameLength || folded.Split('.').Any(static label => label.Length is > 63 or 0))
        {
            return null;
        }

        // Only a leading "*" label is exempt from the character rule. A lone "*" leaves an empty
        // body and passes, while "a.*" is refused.
        var body = folded.StartsWith("*.", StringComparison.Ordinal) ? folded[2..] : folded == "*" ? string.Empty : folded;
        return body.All(static c => char.IsAsciiLetterOrDigit(c) || c is '-' or '.' or '_') ? folded : null;
    }

    /// <summary>One record value of a fetched rrset as its panel reading: the leading MX or SRV priority split
    /// out, the TXT value's quoting cut off; false for a value that carries no readable content.</summary>
    private static bool TryRead(RegistrarDnsRecordType type, string? value, out int? priority, out string text)
    {
        priority = null;
        text = value?.Trim() ?? string.Empty;
        if (text.Length == 0)
        {
            return false;
        }

        if (type is RegistrarDnsRecordType.Mx or RegistrarDnsRecordType.Srv)
        {
            var space = text.IndexOf(' ', StringComparison.Ordinal);
            // NumberStyles.None rejects a sign. A priority too large for an int fails to parse and
            // drops the value.
            if (space <= 0 || !int.TryParse(text.AsSpan(0, space), NumberStyles.None, CultureInfo.InvariantCulture, out var parsed))
            {
                return false;
            }

            priority = parsed;
            // For SRV, "10 5 5060 sip.example.com" gives priority 10 and text "5 5060
            // sip.example.com".
            text = text[(space + 1)..].Trim();
            return text.Length > 0;
        }

        if (type == RegistrarDnsRecordType.Txt)
        {
            text = Unquote(text);
        }

        return true;
    }

    /// <summary>The panel record type of a Gandi rrset type name, null for anything the panel does not model.</summary>
    private static RegistrarDnsRecordType? ParseType(string? type) => type?.ToUpperInvariant() switch
    {
        "A" => RegistrarDnsRecordType.A,
        "AAAA" => RegistrarDnsRecordType.Aaaa,
        "CNAME" => RegistrarDnsRecordType.Cname,
        "MX" => RegistrarDnsRecordType.Mx,
        "TXT" => RegistrarDnsRecordType.Txt,
        "NS" => RegistrarDnsRecordType.Ns,
        "SRV" => RegistrarDnsRecordType.Srv,
        "CAA" => RegistrarDnsRecordType.Caa,
        _ => null,
    };

    /// <summary>The TXT value as one quoted text part, with quotes and backslashes escaped; content already
    /// quoted is kept as it is.</summary>
    private static string Quote(string text)
    {
        // A value already in quotes is passed through, so its escaping is taken as it stands.
        if (text.Length >= 2 && text[0] == '"' && text[^1] == '"')
        {
            return text;
        }

        var quoted = new StringBuilder(text.Length + 2).Append('"');
        foreach (var c in text)
        {
            // For example, hi"x becomes "hi\"x". A backslash becomes \\.
            if (c is '"' or '\\')
            {
                quoted.Append('\\');
            }

            quoted.Append(c);
        }

        return quoted.Append('"').ToString();
    }

    /// <summary>The inner text of a TXT's quoting with escapes resolved; a value that is not a single quoted
    /// text part (unquoted, or carrying an unescaped interior quote) is returned unchanged.</summary>
    private static string Unquote(string value)
    {
        if (value.Length < 2 || value[0] != '"' || value[^1] != '"')
        {
            return value;
        }

        var text = new StringBuilder(value.Length);
        for (var i = 1; i < value.Length - 1; i++)
        {
            var character = value[i];
            // An unescaped interior quote means several quoted parts, as in "a" "b". Those are
            // returned whole, not merged.
            if (character == '"')
            {
                return value;
            }

            // A backslash just before the closing quote has nothing to escape and is kept as a
            // literal.
            if (character == '\\' && i + 1 < value.Length - 1)
            {
                character = value[++i];
            }

            text.Append(character);
        }

        return text.ToString();
    }
}
