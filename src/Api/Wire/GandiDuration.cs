/*
 * Wraps one integer that is read from or written as JSON "duration".
 */
using System.Text.Json.Serialization;

namespace Renrelia.Plugins.Gandi.Api.Wire;

internal sealed record GandiDuration([property: JsonPropertyName("duration")] int Duration);
