// Stand-in for the hosting panel's SDK (Hostpanel.Sdk): only the members the Gandi plug-in calls.
namespace Hostpanel.Sdk.Plugins.Contacts;

/// <summary>A structured phone number: the country calling code and the national number.</summary>
public sealed record PhoneNumber(int CountryCode, string Number)
{
    /// <summary>The EPP form <c>+CC.NNNN</c>, or null when the number has no digits.</summary>
    public string? ToEpp()
    {
        var digits = new string((Number ?? string.Empty).Where(char.IsAsciiDigit).ToArray());
        return CountryCode < 1 || digits.Length == 0 ? null : $"+{CountryCode}.{digits}";
    }
}
