/*
 * Turns user-written command templates into raw bytes and renders bytes back as spaced hex text.
 * Decode walks the string once, copying plain characters and translating a backslash plus the
 * character after it, so \e gives 0x1B and \x41 gives 0x41. ToHex gives a readable view of such a
 * byte array.
 */
namespace Drabeno.DeviceSdk.PoleDisplay;

/// <summary>
/// Kacis dizisi cozucu. Kullanici komut sablonlari bu bicemle yazilir.
/// Desteklenen kaciglar: \r \n \t \e \\ ve \xNN (hex, buyuk/kucuk).
/// </summary>
public static class PoleDisplayEscapes
{
    public static byte[] Decode(string? input)
    {
        // Null and empty input both give a zero-length array, so callers never receive null.
        if (string.IsNullOrEmpty(input))
        {
            return [];
        }

        var output = new List<byte>(input.Length);
        for (var i = 0; i < input.Length; i++)
        {
            // A plain character, or a backslash in the last position, is added as the low 8 bits
            // of the char, so a lone trailing backslash is kept as a backslash byte.
            if (input[i] != '\\' || i + 1 >= input.Length)
            {
                output.Add((byte)input[i]);
                continue;
            }

            // Steps onto the character after the backslash; the loop's own increment then moves
            // past it.
            i++;
            switch (input[i])
            {
                case 'r':
                    output.Add(0x0D);
                    break;
                case 'n':
                    output.Add(0x0A);
                    break;
                case 't':
                    output.Add(0x09);
                    break;
                case 'e':
                    output.Add(0x1B);
                    break;
                case '\\':
                    output.Add((byte)'\\');
                    break;
                case 'x':
                    // Needs two more characters after 'x'. A good pair is consumed with i += 2.
                    // Otherwise only the backslash is dropped and the next characters are read as
                    // plain text, so \xZZ gives 'x', 'Z', 'Z'.
                    if (i + 2 < input.Length
                        && byte.TryParse(input.AsSpan(i + 1, 2), System.Globalization.NumberStyles.HexNumber,
                            System.Globalization.CultureInfo.InvariantCulture, out var b))
                    {
                        output.Add(b);
                        i += 2;
                    }
                    else
                    {
                        // Gecersiz hex: yalniz 'x' yazilir.
                        output.Add((byte)'x');
                    }

                    break;
                default:
                    // Tanimsiz kacis: ters egik cizgi ve karakter aynen.
                    output.Add((byte)'\\');
                    output.Add((byte)input[i]);
                    break;
            }
        }

        return output.ToArray();
    }

    public static string ToHex(byte[] data)
    {
        // BitConverter gives 41-0A for {0x41, 0x0A}, and replacing the dashes gives 41 0A.
        return data.Length == 0 ? string.Empty : BitConverter.ToString(data).Replace('-', ' ');
    }
}
