using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Registrar;
using Renrelia.Plugins.Gandi.Api.Wire;

namespace Renrelia.Plugins.Gandi.Domain;

/// <summary>The availability mapping: Gandi's transient error statuses map to null ("try again
/// later"); a status the list misses maps to "unavailable with a reason", never to an unguarded available.</summary>
internal static class GandiAvailabilityMapper
{
    /// <summary>
    /// A null product means the answer had no entry for the extension, reported as UnknownTld. A
    /// null result is reserved for Gandi's transient errors.
    /// </summary>
    public static RegistrarAvailability? Map(GandiCheckProduct? product)
    {
        if (product == null)
        {
            return Unavailable(RegistrarAvailabilityReason.UnknownTld);
        }

        // Status strings are compared exactly and case-sensitively. Any status not listed here
        // falls to UnknownStatus, so a new Gandi status can never read as available.
        return product.Status switch
        {
            "available" => new RegistrarAvailability(true),
            "unavailable" => Unavailable(RegistrarAvailabilityReason.NotAvailable),
            "unavailable_premium" => Unavailable(RegistrarAvailabilityReason.Premium),
            "available_reserved" or "reserved_corporate" or "unavailable_restricted" =>
                Unavailable(RegistrarAvailabilityReason.Restricted),
            "error_invalid" => Unavailable(RegistrarAvailabilityReason.InvalidName),
            "error_timeout" or "error_unknown" => null,
            _ => Unavailable(RegistrarAvailabilityReason.UnknownStatus),
        };
    }

    private static RegistrarAvailability Unavailable(RegistrarAvailabilityReason reason)
    {
        return new RegistrarAvailability(false) { Reason = reason };
    }
}
