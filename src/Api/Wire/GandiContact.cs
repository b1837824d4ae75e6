namespace Renrelia.Plugins.Gandi.Api.Wire;

using System.Text.Json.Serialization;

using Hostpanel.Sdk.Plugins.Diagnostics;

/// <summary>
/// Wire shape for a single Gandi contact block (Owner / Admin / Tech /
/// Bill on canonical <c>POST /v5/domain/domains</c>). Field names map to
/// the Gandi contact-schema wire spelling via explicit
/// <see cref="JsonPropertyNameAttribute"/>s; PII-bearing fields mark
/// <see cref="SecretMemberAttribute"/> so
/// <c>Hostpanel.Sdk.Generators.SecretMemberRedactionGenerator</c>
/// redacts every matching <c>ToString()</c> as <c>***</c>.
/// </summary>
/// <param name="Type">
/// Gandi contact category, e.g. an individual, a company or a government
/// body.
/// </param>
/// <param name="Given">First name. <c>SecretMember</c> — renders as <c>***</c>.</param>
/// <param name="Family">Last name / surname. <c>SecretMember</c> — renders as <c>***</c>.</param>
/// <param name="OrgName">
/// Organisation name. Populated when Type is a company or government
/// category. <c>SecretMember</c> — renders as <c>***</c>.
/// </param>
/// <param name="Email">Contact email. <c>SecretMember</c> — renders as <c>***</c>.</param>
/// <param name="Phone">
/// Phone number in Gandi E.164 form (leading <c>+</c>, no leading
/// <c>00</c>). <c>SecretMember</c> — renders as <c>***</c>.
/// </param>
/// <param name="StreetAddr">Street + house number. <c>SecretMember</c> — renders as <c>***</c>.</param>
/// <param name="City">City / locality. <c>SecretMember</c> — renders as <c>***</c>.</param>
/// <param name="Zip">Postal code. <c>SecretMember</c> — renders as <c>***</c>.</param>
/// <param name="State">
/// Optional state / province / canton code. <c>SecretMember</c> — renders as <c>***</c>.
/// </param>
/// <param name="Country">
/// ISO 3166-1 alpha-2 country code (e.g. <c>"FR"</c>, <c>"US"</c>,
/// <c>"CH"</c>).
/// </param>
/// <param name="DataObfuscated">
/// Wire flag set true when Gandi masks the contact data.
/// </param>
internal sealed partial record GandiContact(
    [property: JsonPropertyName("type")] string Type,
    [property: JsonPropertyName("given"), SecretMember] string? Given,
    [property: JsonPropertyName("family"), SecretMember] string? Family,
    [property: JsonPropertyName("orgname"), SecretMember] string? OrgName,
    [property: JsonPropertyName("email"), SecretMember] string? Email,
    [property: JsonPropertyName("phone"), SecretMember] string? Phone,
    [property: JsonPropertyName("streetaddr"), SecretMember] string? StreetAddr,
    [property: JsonPropertyName("city"), SecretMember] string? City,
    [property: JsonPropertyName("zip"), SecretMember] string? Zip,
    [property: JsonPropertyName("state"), SecretMember] string? State,
    [property: JsonPropertyName("country")] string? Country,
    [property: JsonPropertyName("data_obfuscated")] bool? DataObfuscated);
