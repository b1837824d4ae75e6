using System.Text.Json;
using System.Text.Json.Serialization;

namespace Renrelia.Plugins.Gandi.Api;

/// <summary>The one JSON shape every Gandi body shares.</summary>
internal static class GandiJson
{
    /// <summary>
    /// Camel-cased and case-insensitive so a wire property always matches a record parameter or a property
    /// declared in PascalCase, and nulls left out of the body rather than sent to be read back as an
    /// empty string.
    /// </summary>
    /// <remarks>
    /// Reads skip unknown properties, so a property added later leaves the data read unaffected.
    /// </remarks>
    public static JsonSerializerOptions Options { get; } = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };
}
