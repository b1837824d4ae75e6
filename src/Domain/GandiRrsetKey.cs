namespace Renrelia.Plugins.Gandi.Domain;

/// <summary>
/// One logical Gandi rrset key: the owner name and, for the type write, the type name.
/// </summary>
/// <param name="Name">Owner name, folded to the store key.</param>
/// <param name="Type">Uppercase Gandi type name.</param>
internal sealed record GandiRrsetKey(string Name, string Type);
