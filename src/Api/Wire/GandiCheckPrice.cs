using System.Text.Json.Serialization;

namespace Renrelia.Plugins.Gandi.Api.Wire;

/// <summary>
/// One <c>products</c> entry of the price probe's reply - the domain product priced, with the whole-domain
/// toggle's effect folded into it.
/// </summary>
internal sealed record GandiCheckPrice(
    [property: JsonPropertyName("duration_unit")] string DurationUnit,
    [property: JsonPropertyName("min_duration")] int MinDuration,
    [property: JsonPropertyName("max_duration")] int MaxDuration,
    [property: JsonPropertyName("price_before_taxes")] decimal PriceBeforeTaxes,
    [property: JsonPropertyName("options")] GandiPriceOptions Options);
