using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Renrelia.Plugins.Gandi.Api.Wire;

/// <summary>
/// One LiveDNS rrset as read back: its owner name, type, TTL and values. A missing TTL or value list stays null.
/// </summary>
internal sealed record GandiRrset(
    [property: JsonPropertyName("rrset_name")] string? Name,
    [property: JsonPropertyName("rrset_type")] string? Type,
    [property: JsonPropertyName("rrset_ttl")] int? Ttl,
    [property: JsonPropertyName("rrset_values")] IReadOnlyList<string>? Values);
