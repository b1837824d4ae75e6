// Stand-in for the hosting panel's SDK (Hostpanel.Sdk). The panel's redaction generator is not rebuilt.
namespace Hostpanel.Sdk.Plugins.Diagnostics;

/// <summary>Marks a property whose value is a secret and is masked when printed.</summary>
[AttributeUsage(AttributeTargets.Property)]
public sealed class SecretMemberAttribute : Attribute
{
}
