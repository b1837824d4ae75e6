/*
 * Maps the "step" field of a JSON object to a string.
 */
using System.Text.Json.Serialization;

namespace Renrelia.Plugins.Gandi.Api.Wire;

internal sealed record GandiCreateStatus(
    [property: JsonPropertyName("step")] string Step);
