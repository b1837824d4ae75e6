using System.Text.Json.Serialization;
using Hostpanel.Sdk.Plugins.Diagnostics;

namespace Renrelia.Plugins.Gandi.Api.Wire;

/// <summary>
/// The body of <c>PUT /v5/domain/domains/{name}/contacts/owner</c> - the owner's address, email and phone,
/// without the names that are its identity. PII-bearing fields are masked when printed.
/// </summary>
internal sealed partial record GandiOwnerUpdate(
    [property: JsonPropertyName("country")] string? Country,
    [property: JsonPropertyName("email"), SecretMember] string? Email,
    [property: JsonPropertyName("streetaddr"), SecretMember] string? StreetAddr,
    [property: JsonPropertyName("city"), SecretMember] string? City,
    [property: JsonPropertyName("zip"), SecretMember] string? Zip,
    [property: JsonPropertyName("state"), SecretMember] string? State,
    [property: JsonPropertyName("phone"), SecretMember] string? Phone);
