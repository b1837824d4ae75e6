using System.Text.Json.Serialization;

namespace Renrelia.Plugins.Gandi.Api.Wire;

/// <summary>
/// The body of <c>PATCH /v5/domain/domains/{name}/status</c> - the transfer lock on or off.
/// </summary>
internal sealed record GandiTransferLock(
    [property: JsonPropertyName("clientTransferProhibited")] bool ClientTransferProhibited);
