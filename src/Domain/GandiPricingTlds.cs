namespace Renrelia.Plugins.Gandi.Domain;

/// <summary>Parses the operator's pricing TLD whitelist: a
/// comma-separated list, each entry normalised with <see cref="GandiDomainName.TryNormalizeTld"/>, present
/// duplicates folded, at most <see cref="MaxTlds"/> entries. A blank setting is an empty whitelist; an
/// over-long list or an unparsable entry is rejected.</summary>
internal static class GandiPricingTlds
{
    /// <summary>The maximum number of TLDs in a pricing refresh, bounding the Gandi prices calls.</summary>
    public const int MaxTlds = 50;

    /// <summary>The parsed list, case-insensitively deduplicated and in the operator's order.</summary>
    public static bool TryParse(string? setting, out IReadOnlyList<string> tlds)
    {
        var result = new List<string>();
        tlds = result;
        if (string.IsNullOrWhiteSpace(setting))
        {
            return true;
        }

        // Empty entries from doubled or trailing commas are ignored, not rejected.
        foreach (var entry in setting.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            // The first bad entry fails the whole setting, even when valid entries came before it.
            if (!GandiDomainName.TryNormalizeTld(entry, out var tld) || tld == null)
            {
                return false;
            }

            // Ordinal comparison is enough here because normalisation already lowercased the
            // entry, so "COM" and ".com" fold together.
            if (!result.Contains(tld, StringComparer.Ordinal))
            {
                result.Add(tld);
            }
        }

        // The cap counts distinct entries, so duplicates never push a list over 50.
        return result.Count <= MaxTlds;
    }
}
