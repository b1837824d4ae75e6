/*
 * Holds two optional timestamps from the JSON fields "created_at" and "registry_ends_at"; a
 * missing field becomes null.
 */
using System;
using System.Text.Json.Serialization;

namespace Renrelia.Plugins.Gandi.Api.Wire;

internal sealed record GandiDomainDates(
    [property: JsonPropertyName("created_at")] DateTimeOffset? CreatedAt,
    [property: JsonPropertyName("registry_ends_at")] DateTimeOffset? RegistryEndsAt);
