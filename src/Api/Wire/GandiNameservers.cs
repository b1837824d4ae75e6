/*
 * Binds the JSON "nameservers" array to a read-only list of strings.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Renrelia.Plugins.Gandi.Api.Wire;

internal sealed record GandiNameservers(
    [property: JsonPropertyName("nameservers")] IReadOnlyList<string> Nameservers);
