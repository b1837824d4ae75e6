using System.Globalization;
using System.Text.RegularExpressions;

namespace Renrelia.Plugins.Gandi.Domain;

/// <summary>Normalises a domain name, a glue host name, or a TLD for the Gandi contract.
/// International names cross the wire in their ASCII (punycode, RFC 5891) form, folded to lowercase with no
/// trailing dot; bounds are RFC 1035 length rules so a name Gandi would reject is refused up front.</summary>
internal static partial class GandiDomainName
{
    /// <summary>The RFC 1035 domain-name length, including the dots.</summary>
    private const int MaxLength = 253;

    private static readonly IdnMapping Idn = new();

    /// <summary>The registrable-name form of <paramref name="value"/>: at least two labels (the canonical second
    /// level then a TLD), each label 1..63 characters of letters, digits and hyphens, the whole name up to
    /// 253 characters. False for a blank, over-long, empty-label, or non-ASCII-unmappable name.</summary>
    public static bool TryNormalizeDomain(string? value, out string? normalized) => TryNormalize(value, 2, out normalized);

    /// <summary>The glue-host form: same shape as a domain, at least two labels.</summary>
    public static bool TryNormalizeHost(string? value, out string? normalized) => TryNormalize(value, 2, out normalized);

    /// <summary>The TLD form: a single label (a leading "." is stripped), same character rules.</summary>
    public static bool TryNormalizeTld(string? value, out string? normalized) => TryNormalize(value?.TrimStart('.'), 1, out normalized);

    private static bool TryNormalize(string? value, int minLabels, out string? normalized)
    {
        normalized = null;
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        // The trailing dot is cut before conversion, so "example.com." and "example.com" normalise
        // the same way.
        var trimmed = value.Trim().TrimEnd('.');
        string ascii;
        try
        {
            // GetAscii throws ArgumentException for names it cannot map. Lowercasing happens after
            // conversion because punycode output keeps the ASCII case of its input.
            ascii = Idn.GetAscii(trimmed).ToLowerInvariant();
        }
        catch (ArgumentException)
        {
            return false;
        }

        // The length is measured on the ASCII form, which can be longer than the Unicode input.
        if (ascii.Length > MaxLength)
        {
            return false;
        }

        // Every label must pass, so a name with an empty label, such as "a..com", fails here.
        var labels = ascii.Split('.');
        if (labels.Length < minLabels || !labels.All(static label => Label().IsMatch(label)))
        {
            return false;
        }

        normalized = ascii;
        return true;
    }

    /// <summary>
    /// Each label is 1 to 63 characters with no leading or trailing hyphen. Matching has a timeout
    /// of 100 ms.
    /// </summary>
    [GeneratedRegex("^[a-z0-9](?:[a-z0-9-]{0,61}[a-z0-9])?$", RegexOptions.CultureInvariant, 100)]
    private static partial Regex Label();
}
