using Renrelia.Plugins.Gandi.Api.Wire;

namespace Renrelia.Plugins.Gandi.Operations;

/// <summary>
/// The contact roles of a domain order.
/// </summary>
/// <param name="Owner">The owner contact.</param>
/// <param name="Admin">The administrative contact.</param>
/// <param name="Tech">The technical contact.</param>
/// <param name="Bill">The billing contact.</param>
internal sealed record GandiOrderContacts(
    GandiContact Owner,
    GandiContact Admin,
    GandiContact Tech,
    GandiContact Bill);
