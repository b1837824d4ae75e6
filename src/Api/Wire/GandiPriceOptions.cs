using System.Text.Json.Serialization;

namespace Renrelia.Plugins.Gandi.Api.Wire;

/// <summary>
/// The <c>options</c> of one price; a period marks a tiered price.
/// </summary>
internal sealed record GandiPriceOptions(
    [property: JsonPropertyName("period")] string? Period);
