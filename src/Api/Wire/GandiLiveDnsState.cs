/*
 * Carries the string from the "current" field of a JSON object.
 */
using System.Text.Json.Serialization;

namespace Renrelia.Plugins.Gandi.Api.Wire;

internal sealed record GandiLiveDnsState([property: JsonPropertyName("current")] string Current);
