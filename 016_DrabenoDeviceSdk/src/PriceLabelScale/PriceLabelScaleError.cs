namespace Drabeno.DeviceSdk.PriceLabelScale;

/// <summary>Normalized device error; native detail is kept only in <see cref="TechnicalDetail"/>.</summary>
public sealed record PriceLabelScaleError(
    PriceLabelScaleErrorKind Kind,
    string Code,
    string UserMessage,
    string? TechnicalDetail,
    bool IsRetryable);

/// <summary>Value-or-error contract for device operations that can fail with user-actionable reasons.</summary>
public sealed record PriceLabelScaleResult<T>
{
    /// <summary>
    /// The only constructors are Ok and Fail, so a success never carries an error and a failure
    /// always has one with a default value.
    /// </summary>
    private PriceLabelScaleResult(bool ok, T? value, PriceLabelScaleError? error)
    {
        IsSuccess = ok;
        Value = value;
        Error = error;
    }

    public bool IsSuccess { get; }
    public T? Value { get; }
    public PriceLabelScaleError? Error { get; }

    public static PriceLabelScaleResult<T> Ok(T value) => new(true, value, null);
    public static PriceLabelScaleResult<T> Fail(PriceLabelScaleError error) => new(false, default, error);
}
