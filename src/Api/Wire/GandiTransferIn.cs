using System.Text.Json.Serialization;
using Hostpanel.Sdk.Plugins.Diagnostics;

namespace Renrelia.Plugins.Gandi.Api.Wire;

/// <summary>
/// The body of <c>POST /v5/domain/transferin</c>: the name, its authorisation code (masked when printed), the
/// four role contacts and the years to add.
/// </summary>
internal sealed partial record GandiTransferIn(
    [property: JsonPropertyName("fqdn")] string Fqdn,
    [property: JsonPropertyName("authinfo"), SecretMember] string AuthInfo,
    [property: JsonPropertyName("owner")] GandiContact Owner,
    [property: JsonPropertyName("admin")] GandiContact Admin,
    [property: JsonPropertyName("tech")] GandiContact Tech,
    [property: JsonPropertyName("bill")] GandiContact Bill,
    [property: JsonPropertyName("duration")] int Duration);
