using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Results;
using Renrelia.Plugins.Gandi.Api;
using System.Net;

namespace Renrelia.Plugins.Gandi.Operations;

/// <summary>
/// Decides what the status of a Gandi answer means for the caller: not found, refused for
/// the credentials, payment required, an invalid request, or a status no operation expects,
/// which becomes an error.
/// </summary>
internal static class GandiReplies
{
    /// <summary>
    /// Whether the answer says the resource was not there at all, as opposed to refusing the credentials.
    /// </summary>
    public static bool IsNotFound(GandiReply reply) => reply.Status == HttpStatusCode.NotFound;

    /// <summary>
    /// Whether what was asked of Gandi is one the credentials may not do.
    /// </summary>
    public static bool IsDenied(GandiReply reply) =>
        reply.Status is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden;

    /// <summary>
    /// Whether the answer says Gandi rejected the request as invalid.
    /// </summary>
    public static bool IsInvalid(GandiReply reply) =>
        reply.Status is HttpStatusCode.BadRequest or HttpStatusCode.UnprocessableEntity;

    /// <summary>
    /// Whether the answer says the account is owed before Gandi will do what was asked.
    /// </summary>
    public static bool IsPaymentRequired(GandiReply reply) => reply.Status == HttpStatusCode.PaymentRequired;

    /// <summary>
    /// Turns a failed reply about an action into the result the caller returns, or <c>null</c>
    /// when the reply is OK.
    /// </summary>
    public static OperationResult<RegistrarRefusalReason>? ActionFailure(GandiReply reply)
    {
        // Only a 200 counts as success here, so another 2xx status falls through to the error
        // below.
        if (reply.Status == HttpStatusCode.OK)
        {
            return null;
        }

        // Not found is checked before denial, but each test covers its own statuses, so the order
        // does not change the result.
        if (IsNotFound(reply))
        {
            return OperationResult<RegistrarRefusalReason>.NotFound();
        }

        if (IsDenied(reply))
        {
            return OperationResult<RegistrarRefusalReason>.Refused(RegistrarRefusalReason.AccessDenied);
        }

        throw Unexpected(reply);
    }

    /// <summary>
    /// Turns a failed reply to a read into the result the caller returns, or <c>null</c> when
    /// the reply is OK and the value can be read from it.
    /// </summary>
    public static ValueResult<T, RegistrarRefusalReason>? ReadFailure<T>(GandiReply reply)
        where T : class
    {
        // Same rule as ActionFailure: only a 200 lets the caller read the value, a 404 or a denial
        // becomes a result, and anything else throws.
        if (reply.Status == HttpStatusCode.OK)
        {
            return null;
        }

        if (IsNotFound(reply))
        {
            return ValueResult<T, RegistrarRefusalReason>.NotFound();
        }

        if (IsDenied(reply))
        {
            return ValueResult<T, RegistrarRefusalReason>.Refused(RegistrarRefusalReason.AccessDenied);
        }

        throw Unexpected(reply);
    }

    /// <summary>
    /// Turns a reply about a change into its result, where an invalid request is refused with
    /// the given reason.
    /// </summary>
    public static OperationResult<RegistrarRefusalReason>? Written(GandiReply reply, RegistrarRefusalReason invalid)
    {
        // Unlike ActionFailure, this accepts any reply that IsSuccess reports as successful. An
        // invalid request is refused with the reason the caller names.
        if (reply.IsSuccess)
        {
            return OperationResult<RegistrarRefusalReason>.Done();
        }

        if (IsInvalid(reply))
        {
            return OperationResult<RegistrarRefusalReason>.Refused(invalid);
        }

        // Any status left over that is neither not found nor denied throws from inside
        // ActionFailure.
        return ActionFailure(reply) ?? throw Unexpected(reply);
    }

    /// <summary>
    /// The error for an answer whose status the operation does not expect.
    /// </summary>
    public static GandiApiException Unexpected(GandiReply reply) =>
        new("The Gandi API answered with a status the operation does not expect.", (int)reply.Status);
}
