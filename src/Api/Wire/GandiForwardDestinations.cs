using System.Collections.Generic;
using System.Text.Json.Serialization;
using Hostpanel.Sdk.Plugins.Diagnostics;

namespace Renrelia.Plugins.Gandi.Api.Wire;

/// <summary>
/// Carries destinations without a source; each entry is masked when printed.
/// </summary>
internal sealed partial record GandiForwardDestinations(
    [property: JsonPropertyName("destinations"), SecretMember] IReadOnlyList<string> Destinations);
