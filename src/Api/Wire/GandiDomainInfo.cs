using System.Collections.Generic;
using System.Text.Json.Serialization;
using Hostpanel.Sdk.Plugins.Diagnostics;

namespace Renrelia.Plugins.Gandi.Api.Wire;

/// <summary>
/// AuthInfo holds the transfer code and is masked when printed; absent status or autorenew keys
/// deserialize as null.
/// </summary>
internal sealed partial record GandiDomainInfo(
    [property: JsonPropertyName("fqdn")] string Fqdn,
    [property: JsonPropertyName("dates")] GandiDomainDates Dates,
    [property: JsonPropertyName("authinfo"), SecretMember] string? AuthInfo,
    [property: JsonPropertyName("status")] IReadOnlyList<string>? Status,
    [property: JsonPropertyName("autorenew")] GandiAutorenew? Autorenew);
