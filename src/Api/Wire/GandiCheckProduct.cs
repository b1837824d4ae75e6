namespace Renrelia.Plugins.Gandi.Api.Wire;

using System.Text.Json.Serialization;

/// <summary>
/// One TLD-scoped product offer on a <c>GET /v5/domain/check</c> response.
/// </summary>
/// <param name="Name">
/// Canonical <c>type:tld:years:process</c> token. The mapper splits on
/// <c>:</c> for the TLD, scope, term length, and process pieces.
/// </param>
/// <param name="Process">Process token; only <c>create</c> is in scope.</param>
/// <param name="Status">
/// Availability word. <c>available</c> is the only registerable signal;
/// every other value (<c>unavailable</c>, <c>error</c>, <c>pending</c>,
/// <c>registry</c>) skips the affected per-year price.
/// </param>
/// <param name="Prices">
/// Action-to-price pairings on this offer. The mapper consumes the
/// <c>create</c>-tagged sub-list.
/// </param>
internal sealed record GandiCheckProduct(
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("process")] string Process,
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("prices")] IReadOnlyList<GandiCheckPrice> Prices);
