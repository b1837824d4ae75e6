using System.Linq;
using Hostpanel.Sdk.Plugins.Diagnostics;
using Hostpanel.Sdk.Plugins.Registrar;

namespace Renrelia.Plugins.Gandi.Api;

/// <summary>
/// Everything the connection screen supplies, in the shape a call needs: the personal access token and,
/// where the operator gave one, the organization to act in - read from the connection by
/// <see cref="TryRead"/> and never stored anywhere else.
/// </summary>
/// <param name="Token">
///   The content of the <c>Authorization</c> header - a personal access token.
/// </param>
/// <param name="SharingId">
///   The organization every organization resource is read from and written to - a UUID - or <see langword="null"/>
///   when the token alone identifies it.
/// </param>
internal sealed partial record GandiCredentials([property: SecretMember] string Token, string? SharingId)
{
    private const int MaxTokenLength = 512;

    /// <summary>
    /// Reads the credentials off <paramref name="connection"/>, or <see langword="false"/> when the token is
    /// missing or not in a shape Gandi would accept - in which case no call is made at all.
    /// </summary>
    /// <remarks>
    /// The account name, where present, must be the organization's UUID: that is the one place a path
    /// segment also flows in from the form, and checking the UUID shape closes that door before a call is
    /// made. Without an account name the token alone identifies the organization.
    /// </remarks>
    public static bool TryRead(RegistrarConnection connection, out GandiCredentials? credentials)
    {
        ArgumentNullException.ThrowIfNull(connection);
        // Cleared before any early return, so a false result always leaves credentials null.
        credentials = null;

        // Trimming first means stray spaces around a pasted token neither fail the character check
        // below nor reach the header.
        var token = connection.ApiKey?.Trim();
        // A single space, control or non-ASCII character rejects the whole token; the
        // 512-character cap bounds what can ever be written into the header.
        if (string.IsNullOrEmpty(token) || token.Length > MaxTokenLength || !token.All(IsTokenChar))
        {
            return false;
        }

        string? sharingId = null;
        if (!string.IsNullOrWhiteSpace(connection.AccountName))
        {
            // A UUID's canonical form is ASCII, so `ToString("D")` is that canonical lowercase form whatever
            // casing and braces the operator typed - one form reaches the URL.
            if (!Guid.TryParse(connection.AccountName.Trim(), out var id))
            {
                // A non-empty account name that is not a UUID fails the whole read rather than
                // being dropped, so the call never falls back to the token's own organization.
                return false;
            }

            // Example: an account name typed in upper case with braces reaches the URL lower case,
            // hyphenated and without braces.
            sharingId = id.ToString("D");
        }

        credentials = new GandiCredentials(token, sharingId);
        return true;
    }

    /// <summary>
    /// A printable, single-part token character - no whitespace, which would reach a header that cannot carry
    /// it.
    /// </summary>
    private static bool IsTokenChar(char c) => c is > ' ' and < (char)127;
}
