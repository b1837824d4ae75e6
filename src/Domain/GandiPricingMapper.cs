using Hostpanel.Sdk.Plugins.Registrar;
using Renrelia.Plugins.Gandi.Api.Wire;

namespace Renrelia.Plugins.Gandi.Domain;

/// <summary>Turns a Gandi price answer into the SDK's per-TLD pricing descriptor: integer
/// year counts only (1..10), base price without taxes, per-duration multiples of the base; transfer and renew
/// included verbatim from the same answer.</summary>
internal static class GandiPricingMapper
{
    private const string Years = "y";

    private const int MaxYears = 10;

    /// <summary>The pricing of <paramref name="tld"/> from one Gandi <paramref name="answer"/> (queried WITH
    /// the TLD subresource), or null when the answer carries no currency or no usable registration price.</summary>
    public static RegistrarTldPricing? Map(string tld, GandiCheckResponse answer)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(tld);
        ArgumentNullException.ThrowIfNull(answer);
        if (string.IsNullOrWhiteSpace(answer.Currency))
        {
            return null;
        }

        // Transfer and renew may come back as empty maps. Only a missing registration price makes
        // the whole answer unusable.
        var products = answer.Products ?? [];
        var registration = PricesOf(products, "create");
        if (registration.Count == 0)
        {
            return null;
        }

        return new RegistrarTldPricing(
            tld,
            answer.Currency.Trim().ToUpperInvariant(),
            registration,
            PricesOf(products, "transfer"),
            PricesOf(products, "renew"));
    }

    /// <summary>The duration-to-price map of one operation: for each single-tier yearly price (no period
    /// option, base ex-tax not negative, a positive minimum duration) the multiples of its base amount over
    /// every year from its minimum duration to its maximum, clipped to the 10-year cap; the first price
    /// declared for a duration wins.</summary>
    private static Dictionary<int, decimal> PricesOf(IReadOnlyList<GandiCheckProduct> products, string process)
    {
        var prices = new Dictionary<int, decimal>();
        // Only the first product entry for a process is read.
        var product = products.FirstOrDefault(item => string.Equals(item.Process, process, StringComparison.Ordinal));
        foreach (var price in product?.Prices ?? [])
        {
            // Tiered prices (with a period option), non-year units, negative prices and a zero
            // minimum are skipped, not guessed.
            if (!string.Equals(price.DurationUnit, Years, StringComparison.Ordinal)
                || price.Options?.Period != null
                || price.PriceBeforeTaxes < 0
                || price.MinDuration < 1)
            {
                continue;
            }

            // For example, a base of 12.00 with durations 1..20 gives 1→12.00 up to 10→120.00. If
            // MaxDuration is below MinDuration, no entries are produced.
            for (var years = price.MinDuration; years <= Math.Min(price.MaxDuration, MaxYears); years++)
            {
                // TryAdd keeps the first price for a year, so a later overlapping price never
                // replaces it.
                prices.TryAdd(years, price.PriceBeforeTaxes * years);
            }
        }

        return prices;
    }
}
