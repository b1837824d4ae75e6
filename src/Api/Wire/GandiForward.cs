using System.Collections.Generic;
using System.Text.Json.Serialization;
using Hostpanel.Sdk.Plugins.Diagnostics;

namespace Renrelia.Plugins.Gandi.Api.Wire;

/// <summary>
/// Both the source and every destination are masked when this record is printed.
/// </summary>
internal sealed partial record GandiForward(
    [property: JsonPropertyName("source"), SecretMember] string Source,
    [property: JsonPropertyName("destinations"), SecretMember] IReadOnlyList<string> Destinations);
