/*
 * Holds either a value or a FiscalError, built only through the Ok and Fail factories; Unit serves
 * as T when there is no value.
 */
namespace Drabeno.DeviceSdk.Fiscal
{
    public readonly record struct Unit : System.IEquatable<Unit>
    {
        public static readonly Unit Value = default;
    }

    public sealed record FiscalResult<T>
    {
        /// <summary>
        /// Private, so Ok always leaves Error null and Fail leaves Value default.
        /// </summary>
        private FiscalResult(bool ok, T? value, FiscalError? error)
        {
            IsSuccess = ok;
            Value = value;
            Error = error;
        }

        public bool IsSuccess { get; }
        public T? Value { get; }
        public FiscalError? Error { get; }

        public static FiscalResult<T> Ok(T value) => new(true, value, null);
        public static FiscalResult<T> Fail(FiscalError error) => new(false, default, error);
    }
}
