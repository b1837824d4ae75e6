using Hostpanel.Sdk.Plugins.Registrar;

namespace Renrelia.Plugins.Gandi.Api;

/// <summary>One authenticated call - the connection, the credentials read from it.</summary>
/// <param name="Connection">
///   The connection the call is made against: its test mode picks the environment, its account name any
///   organization the token cannot infer.
/// </param>
/// <param name="Credentials">The personal access token and the organization, read from the connection.</param>
internal sealed record GandiCall(RegistrarConnection Connection, GandiCredentials Credentials);
