namespace Renrelia.Plugins.Gandi.Api.Wire;

using System.Text.Json.Serialization;

/// <summary>
/// Wire envelope for <c>GET /v5/domain/check</c>. Carries the account-level
/// currency code (so a foreign-currency account cannot mis-price) and the
/// product offers the operator may price for Pricing Sync.
/// </summary>
/// <param name="Currency">
/// ISO 4217 code for the account currency, e.g. <c>"EUR"</c>. Captured at
/// the adapter seam so the mapper can stamp it on every emitted price.
/// </param>
/// <param name="Products">
/// One entry per TLD offer Gandi quoted for the checked FQDN. The contract
/// fires one request per TLD, so this list most often carries a single
/// element.
/// </param>
internal sealed record GandiCheckResponse(
    [property: JsonPropertyName("currency")] string Currency,
    [property: JsonPropertyName("products")] IReadOnlyList<GandiCheckProduct> Products);
