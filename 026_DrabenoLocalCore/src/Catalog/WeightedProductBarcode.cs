/*
 * Builds and reads 7-digit weighted-product barcodes made of a 2-digit scale prefix and a
 * zero-padded 5-digit PLU. TryGenerate checks raw input through IsValidPrefix and TryParsePlu,
 * then calls Generate, which pads the PLU through NormalizePlu. TryParseProductBarcode splits an
 * existing code back into the same Result shape. The error codes and Turkish messages are public
 * constants, and the settings endpoints reuse them in responses.
 */
using System.Globalization;

namespace Drabeno.LocalCore.Catalog;

public static class WeightedProductBarcode
{
    public const int PrefixLength = 2;
    public const int PluLength = 5;
    public const int BarcodeLength = 7;
    public const int MinPlu = 1;
    public const int MaxPlu = 99_999;
    public const string DefaultPrefix = "27";
    public const string InvalidPrefixCode = "INVALID_SCALE_PREFIX";
    public const string InvalidPluCode = "INVALID_SCALE_PLU";
    public const string PluExhaustedCode = "SCALE_PLU_EXHAUSTED";
    public const string BarcodeMismatchCode = "SCALE_BARCODE_MISMATCH";
    public const string InvalidPrefixMessage = "Terazi öneki tam 2 rakam olmalıdır.";
    public const string PluRequiredMessage = "PLU kodu zorunludur.";
    public const string PluNotNumericMessage = "PLU kodu yalnızca rakamlardan oluşmalıdır.";
    public const string PluZeroMessage = "PLU kodu 0 olamaz.";
    public const string PluTooLongMessage = "PLU kodu en fazla 5 haneli olabilir.";
    public const string PluExhaustedMessage = "Bu terazi prefixi için kullanılabilir PLU numarası kalmadı.";

    /// <summary>
    /// Only ASCII digits count, so other Unicode digits are rejected. Null fails the length
    /// pattern.
    /// </summary>
    public static bool IsValidPrefix(string? prefix)
        => prefix is { Length: PrefixLength } && prefix.All(char.IsAsciiDigit);

    public static bool TryParsePlu(string? raw, out int plu, out string? error)
    {
        plu = 0;
        var value = raw?.Trim();
        if (string.IsNullOrEmpty(value))
        {
            error = PluRequiredMessage;
            return false;
        }
        if (!value.All(char.IsAsciiDigit))
        {
            error = PluNotNumericMessage;
            return false;
        }
        // Leading zeros are stripped before the length check. So "000123" is accepted as 123,
        // "123456" is rejected as too long, and "000" is reported as zero.
        var normalized = value.TrimStart('0');
        if (normalized.Length == 0)
        {
            error = PluZeroMessage;
            return false;
        }
        if (normalized.Length > PluLength)
        {
            error = PluTooLongMessage;
            return false;
        }
        // NumberStyles.None suffices because only digits remain, and at most five of them fit
        // easily in an int.
        plu = int.Parse(normalized, NumberStyles.None, CultureInfo.InvariantCulture);
        error = null;
        return true;
    }

    public static string NormalizePlu(int plu)
    {
        // Zero and negative values also throw here, and they get the too-long message.
        if (plu is < MinPlu or > MaxPlu)
            throw new ArgumentOutOfRangeException(nameof(plu), plu, PluTooLongMessage);
        // For example, 42 becomes "00042", so Generate("27", 42) yields the barcode "2700042".
        return plu.ToString($"D{PluLength}", CultureInfo.InvariantCulture);
    }

    public static Result Generate(string prefix, int plu)
    {
        if (!IsValidPrefix(prefix))
            throw new ArgumentException(InvalidPrefixMessage, nameof(prefix));
        var normalized = NormalizePlu(plu);
        return new Result(prefix, plu, normalized, prefix + normalized);
    }

    public static bool TryGenerate(string? prefix, string? rawPlu, out Result? result, out string? errorCode,
        out string? errorMessage)
    {
        result = null;
        var normalizedPrefix = prefix?.Trim();
        if (!IsValidPrefix(normalizedPrefix))
        {
            errorCode = InvalidPrefixCode;
            errorMessage = InvalidPrefixMessage;
            return false;
        }
        if (!TryParsePlu(rawPlu, out var plu, out var parseError))
        {
            errorCode = InvalidPluCode;
            errorMessage = parseError;
            return false;
        }
        // The prefix was trimmed and validated above, and TryParsePlu only returns values from 1
        // to 99999. So Generate's own checks cannot throw here.
        result = Generate(normalizedPrefix!, plu);
        errorCode = null;
        errorMessage = null;
        return true;
    }

    public static bool TryParseProductBarcode(string? barcode, out Result? result)
    {
        result = null;
        var value = barcode?.Trim();
        // The input is trimmed first, and anything other than exactly seven ASCII digits is
        // rejected.
        if (value is not { Length: BarcodeLength } || !value.All(char.IsAsciiDigit))
            return false;
        // For example, "2700042" gives PLU 42 and keeps "00042" as the normalized PLU. The prefix
        // is not compared with any configured prefix.
        var plu = int.Parse(value.AsSpan(PrefixLength), NumberStyles.None, CultureInfo.InvariantCulture);
        // An all-zero PLU, as in "2700000", is rejected.
        if (plu is < MinPlu)
            return false;
        result = new Result(value[..PrefixLength], plu, value[PrefixLength..], value);
        return true;
    }

    public sealed record Result(string Prefix, int Plu, string NormalizedPlu, string Barcode);
}
