using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Renrelia.Plugins.Gandi.Api.Wire;

/// <summary>
/// The body that writes one LiveDNS rrset; a null TTL is left out, so the set keeps its own.
/// </summary>
internal sealed record GandiRrsetValues(
    [property: JsonPropertyName("rrset_values")] IReadOnlyList<string> Values,
    [property: JsonPropertyName("rrset_ttl")] int? Ttl);
