using System.Text.Json.Serialization;

namespace Renrelia.Plugins.Gandi.Api.Wire;

/// <summary>
/// The body of <c>PATCH /v5/domain/domains/{name}/autorenew</c> - a partial document carrying the one field
/// the plugin changes.
/// </summary>
internal sealed record GandiAutorenew(
    [property: JsonPropertyName("enabled")] bool Enabled);
