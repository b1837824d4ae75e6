namespace Renrelia.Plugins.Gandi.Api.Wire;

using System.Text.Json.Serialization;

/// <summary>
/// Wire envelope for <c>POST /v5/domain/domains</c>, sharing the four-role
/// contact vocabulary of <see cref="GandiContacts"/>.
/// </summary>
/// <param name="Fqdn">Fully qualified, Punycode-encoded, lowercase, trailing-dot-stripped name.</param>
/// <param name="Owner">Domain owner contact. Required.</param>
/// <param name="Admin">Administrative contact. Required.</param>
/// <param name="Tech">Technical contact. Required.</param>
/// <param name="Bill">Billing contact. Required.</param>
/// <param name="Duration">Registration term in years.</param>
/// <param name="Nameservers">
/// Authoritative hostnames Gandi should publish at create time.
/// </param>
internal sealed record GandiCreateDomain(
    [property: JsonPropertyName("fqdn")] string Fqdn,
    [property: JsonPropertyName("owner")] GandiContact Owner,
    [property: JsonPropertyName("admin")] GandiContact Admin,
    [property: JsonPropertyName("tech")] GandiContact Tech,
    [property: JsonPropertyName("bill")] GandiContact Bill,
    [property: JsonPropertyName("duration")] int Duration,
    [property: JsonPropertyName("nameservers")] IReadOnlyList<string> Nameservers);
