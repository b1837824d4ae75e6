namespace Renrelia.Plugins.Gandi.Api.Wire;

using System.Text.Json.Serialization;

/// <summary>
/// Four-role contact bundle (owner, admin, tech, bill). Same per-role
/// envelope as <see cref="GandiCreateDomain"/>.
/// </summary>
/// <param name="Owner">Domain owner. Required.</param>
/// <param name="Admin">Administrative contact. Required.</param>
/// <param name="Tech">Technical contact. Required.</param>
/// <param name="Bill">Billing contact. Required.</param>
internal sealed record GandiContacts(
    [property: JsonPropertyName("owner")] GandiContact Owner,
    [property: JsonPropertyName("admin")] GandiContact Admin,
    [property: JsonPropertyName("tech")] GandiContact Tech,
    [property: JsonPropertyName("bill")] GandiContact Bill);
