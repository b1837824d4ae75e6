// Stand-in for the hosting panel's SDK (Hostpanel.Sdk): only the members the Gandi plug-in calls.
using Hostpanel.Sdk.Plugins.Enums;

namespace Hostpanel.Sdk.Plugins.Results;

/// <summary>The result of an operation that returns no value.</summary>
public sealed class OperationResult<TReason>
    where TReason : struct, Enum
{
    private OperationResult(PanelOperationOutcome outcome, TReason? reason)
    {
        Outcome = outcome;
        Reason = reason;
    }

    public PanelOperationOutcome Outcome { get; }

    public TReason? Reason { get; }

    public static OperationResult<TReason> Done() => new(PanelOperationOutcome.Done, null);

    public static OperationResult<TReason> AlreadyDone() => new(PanelOperationOutcome.AlreadyDone, null);

    public static OperationResult<TReason> NotFound() => new(PanelOperationOutcome.NotFound, null);

    public static OperationResult<TReason> NotSupported() => new(PanelOperationOutcome.NotSupported, null);

    public static OperationResult<TReason> Refused(TReason reason) => new(PanelOperationOutcome.Refused, reason);
}

/// <summary>The result of an operation that returns a value when it is done.</summary>
public sealed class ValueResult<T, TReason>
    where T : class
    where TReason : struct, Enum
{
    private ValueResult(PanelOperationOutcome outcome, T? value, TReason? reason)
    {
        Outcome = outcome;
        Value = value;
        Reason = reason;
    }

    public PanelOperationOutcome Outcome { get; }

    public T? Value { get; }

    public TReason? Reason { get; }

    public static ValueResult<T, TReason> Done(T value) => new(PanelOperationOutcome.Done, value, null);

    public static ValueResult<T, TReason> AlreadyDone(T value) => new(PanelOperationOutcome.AlreadyDone, value, null);

    public static ValueResult<T, TReason> NotFound() => new(PanelOperationOutcome.NotFound, null, null);

    public static ValueResult<T, TReason> NotSupported() => new(PanelOperationOutcome.NotSupported, null, null);

    public static ValueResult<T, TReason> Refused(TReason reason) => new(PanelOperationOutcome.Refused, null, reason);
}
