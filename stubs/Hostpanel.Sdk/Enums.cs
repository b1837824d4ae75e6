// Stand-in for the hosting panel's SDK (Hostpanel.Sdk): only the members the Gandi plug-in uses.
namespace Hostpanel.Sdk.Plugins.Enums;

/// <summary>How an operation ended.</summary>
public enum PanelOperationOutcome
{
    Done,
    AlreadyDone,
    Refused,
    NotFound,
    NotSupported,
}

/// <summary>How a connection test ended.</summary>
public enum PanelConnectionOutcome
{
    Connected,
    AuthenticationFailed,
    ConnectionFailed,
}

/// <summary>Why a registrar refused an operation.</summary>
public enum RegistrarRefusalReason
{
    CredentialsMissing,
    BadDomainName,
    BadNameserver,
    TransferRefused,
    PricingFailed,
    AccessDenied,
    UnsupportedOperation,
    YearsNotAllowed,
    InvalidRegistrant,
    RegistrationFailed,
    AuthInvalid,
    TransferFailed,
    InsufficientCredit,
    InvalidNameservers,
    Conflict,
    Rejected,
    PanelRefusedRequest,
    DomainRenewFailed,
}

/// <summary>Why a name is not available.</summary>
public enum RegistrarAvailabilityReason
{
    InvalidName,
    UnknownTld,
    NotAvailable,
    Premium,
    Restricted,
    UnknownStatus,
}

/// <summary>The DNS record types the panel models.</summary>
public enum RegistrarDnsRecordType
{
    A,
    Aaaa,
    Cname,
    Mx,
    Txt,
    Ns,
    Srv,
    Caa,
}
