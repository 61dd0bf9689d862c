/*
 * Turns a raw serial byte stream into validated weight frames and then into scale results. Feed
 * appends each chunk to an internal buffer, aligns it on the two-byte header, cuts 16-byte
 * candidates and hands them to TryParse, counting failures in RejectedFrames. Evaluate then maps a
 * parsed frame to a failure, a reading, or null when the caller should wait for the next frame. A
 * reader keeps partial frames between Feed calls, so one stream should go through one instance.
 */
using System.Globalization;
using System.Text;
using Drabeno.DeviceSdk.Scale;

namespace Drabeno.Drivers.Scale.AclasOs2x;

/// <summary>
/// Aclas OS2X continuous output: 16 byte frame, header (1,2), trailer (3,4),
/// byte-by-byte xor checksum over indexes 2..11, value in ASCII at idx 4..9
/// (idx 3 = sign), unit at idx 10..11, status at idx 15.
/// </summary>
public sealed class AclasFrameReader
{
    public const int FrameLength = 16;
    public const byte Head1 = 0x01;
    public const byte Head2 = 0x02;
    public const byte Tail1 = 0x03;
    public const byte Tail2 = 0x04;
    public const byte StatusZeroBit = 0x10;
    public const byte StatusTareBit = 0x20;

    /// <summary>
    /// Unconsumed bytes carried between Feed calls; when Feed returns, it either starts at a header
    /// or holds at most one byte.
    /// </summary>
    private readonly List<byte> _buffer = new(32);

    /// <summary>
    /// Counts candidates that had a header but failed TryParse; it is never reset, so it totals
    /// over the reader's lifetime.
    /// </summary>
    public int RejectedFrames { get; private set; }

    public IReadOnlyList<AclasFrame> Feed(ReadOnlySpan<byte> chunk)
    {
        foreach (var b in chunk)
            _buffer.Add(b);

        var frames = new List<AclasFrame>();
        while (true)
        {
            var start = FindHeader();
            if (start < 0)
            {
                // No header: keep only the last possible partial-header byte.
                if (_buffer.Count > 1)
                    _buffer.RemoveRange(0, _buffer.Count - 1);
                break;
            }
            // Bytes before the header are noise; e.g. a buffer AA 01 02 ... gives start 1, and
            // only the AA is removed.
            if (start > 0)
                _buffer.RemoveRange(0, start);

            // A header with fewer than 16 bytes behind it waits for the next chunk.
            if (_buffer.Count < FrameLength)
                break;

            var candidate = new byte[FrameLength];
            _buffer.CopyTo(0, candidate, 0, FrameLength);
            if (TryParse(candidate, out var frame))
            {
                frames.Add(frame);
                _buffer.RemoveRange(0, FrameLength);
            }
            else
            {
                // Dropping only the two header bytes, not all 16, lets a real header lying inside
                // the rejected bytes be found on the next pass.
                RejectedFrames++;
                _buffer.RemoveRange(0, 2); // resync: drop this fake header
            }
        }
        return frames;
    }

    /// <summary>Sol penceresi header (0x01 0x02) ile açılan ilk indeks; yoksa -1.</summary>
    private int FindHeader()
    {
        for (var i = 0; i + 1 < _buffer.Count; i++)
        {
            if (_buffer[i] == Head1 && _buffer[i + 1] == Head2)
                return i;
        }
        return -1;
    }

    public static bool TryParse(ReadOnlySpan<byte> frame, out AclasFrame result)
    {
        result = default;
        if (frame.Length != FrameLength)
            return false;
        if (frame[0] != Head1 || frame[1] != Head2)
            return false;
        if (frame[13] != Tail1 || frame[14] != Tail2)
            return false;

        // Byte 12 must equal the XOR of bytes 2..11, so flag, sign, digits and unit are all
        // covered; e.g. if those ten bytes XOR to 0x5A, byte 12 must be 0x5A.
        byte xor = 0;
        for (var i = 2; i <= 11; i++)
            xor ^= frame[i];
        if (xor != frame[12])
            return false;

        // Flag letters other than S, U and F still parse, as Unknown, which Evaluate later skips.
        var flag = (char)frame[2] switch
        {
            'S' => AclasFrameFlag.Stable,
            'U' => AclasFrameFlag.Unstable,
            'F' => AclasFrameFlag.OutOfRange,
            _ => AclasFrameFlag.Unknown,
        };

        var unit = Encoding.ASCII.GetString(frame.Slice(10, 2)).Trim();
        var status = frame[15];

        // Trimming is needed because AllowDecimalPoint allows no leading or trailing white space
        // and no sign; e.g. digits " 1.250" with byte 3 '-' give -1.250, and all-blank digits fail
        // to parse.
        var digits = Encoding.ASCII.GetString(frame.Slice(4, 6)).Trim();
        decimal? weight = null;
        // Unreadable digits are accepted only on an F frame, which then carries a null weight.
        if (decimal.TryParse(digits, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var value))
            weight = frame[3] == (byte)'-' ? -value : value;
        else if (flag != AclasFrameFlag.OutOfRange)
            return false; // bozuk sayı, overload değilse sağlam değil

        result = new AclasFrame(flag, weight, unit, status);
        return true;
    }

    /// <summary>Çerçeveyi ScaleReading'e çevirmeye çalışır.</summary>
    public static ScaleResult<ScaleReading>? Evaluate(AclasFrame frame, DateTimeOffset now)
    {
        // Overload is tested first because an F frame may have no weight.
        if (frame.Flag == AclasFrameFlag.OutOfRange)
            return ScaleResult<ScaleReading>.Fail(new ScaleError(
                ScaleErrorKind.Overload,
                "E_OVERLOAD",
                "Terazi olcum araligi disinda (kapasite asildi ya da terazi sifira oturmadi). Kefeyi bosaltip teraziyi yeniden sifirlayin.",
                "Aclas flag=F",
                IsRetryable: true));

        if (frame.Flag == AclasFrameFlag.Unknown || frame.WeightKg is null)
            return null; // gecici durum, sonraki cerceveye bak

        // The unit is compared case-insensitively after trimming, so "KG" passes; weights in other
        // units are never converted.
        if (!string.Equals(frame.Unit, "kg", StringComparison.OrdinalIgnoreCase))
            return ScaleResult<ScaleReading>.Fail(new ScaleError(
                ScaleErrorKind.Protocol,
                "E_UNIT",
                "Terazi kg disinda bir birimde tartiyor. Teraziyi kg birimine alin.",
                $"Aclas unit='{frame.Unit}'",
                IsRetryable: true));

        // Tested after the unit, so a non-kg frame with tare active reports E_UNIT.
        if (frame.DeviceTareActive)
            return ScaleResult<ScaleReading>.Fail(new ScaleError(
                ScaleErrorKind.Protocol,
                "E_DEVICE_TARE",
                "Terazide dara acik. Kefeyi bosaltip terazinin DARA tusuna basarak darayi kaldirin; dara POS'tan alinir.",
                "Aclas status 0x20 (dara etkin)",
                IsRetryable: true));

        // Unstable frames also produce a reading, with its stable flag false.
        return ScaleResult<ScaleReading>.Ok(
            new ScaleReading(frame.WeightKg.Value, frame.Flag == AclasFrameFlag.Stable, now));
    }
}
