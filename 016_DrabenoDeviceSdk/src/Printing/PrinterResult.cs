/*
 * Wraps a printer operation's outcome as either a value or an error, created only through Ok or
 * Fail.
 */
namespace Drabeno.DeviceSdk.Printing;

public sealed record PrinterResult<T>
{
    public bool IsSuccess { get; }
    public T? Value { get; }
    public PrinterError? Error { get; }

    /// <summary>
    /// Private, so IsSuccess cannot disagree with which of Value and Error is set.
    /// </summary>
    private PrinterResult(bool ok, T? value, PrinterError? error)
    {
        IsSuccess = ok;
        Value = value;
        Error = error;
    }

    public static PrinterResult<T> Ok(T value) => new(true, value, null);
    /// <summary>
    /// Value is left at default, such as null for reference types.
    /// </summary>
    public static PrinterResult<T> Fail(PrinterError error) => new(false, default, error);
}
