using System.Text;
using Drabeno.DeviceSdk.Scale;

namespace Drabeno.Drivers.Scale.SelesWtp;

/// <summary>
/// Seri porttan parça parça gelen metni yapılandırılmış satır sonuna göre satırlara böler.
/// Satır sonu gelmeden tampon <c>maxLineBufferBytes</c> sınırını aşarsa tampon temizlenir ve
/// <see cref="Overflowed"/> o besleme için true olur.
/// </summary>
public sealed class SelesLineBuffer
{
    private readonly string? _separator;
    private readonly int _maxLineBufferBytes;
    private readonly StringBuilder _pending = new();

    public SelesLineBuffer(ScaleLineEnding lineEnding, int maxLineBufferBytes)
    {
        _separator = lineEnding switch
        {
            ScaleLineEnding.Lf => "\n",
            ScaleLineEnding.Cr => "\r",
            ScaleLineEnding.None => null,
            _ => "\r\n",
        };
        _maxLineBufferBytes = maxLineBufferBytes;
    }

    /// <summary>Son <see cref="Feed"/> çağrısında tampon taştı mı.</summary>
    public bool Overflowed { get; private set; }

    public IReadOnlyList<string> Feed(string chunk)
    {
        Overflowed = false;
        _pending.Append(chunk);
        var lines = new List<string>();

        if (_separator is null)
        {
            // No line ending: whatever has arrived so far is handed over as one candidate frame.
            AddLine(lines, _pending.ToString());
            _pending.Clear();
            return lines;
        }

        var text = _pending.ToString();
        int start = 0, index;
        while ((index = text.IndexOf(_separator, start, StringComparison.Ordinal)) >= 0)
        {
            AddLine(lines, text[start..index]);
            start = index + _separator.Length;
        }

        _pending.Clear();
        // The remainder is an unfinished line. It is dropped when it exceeds the limit, since no
        // line ending has arrived within the allowed size.
        if (text.Length - start > _maxLineBufferBytes)
        {
            Overflowed = true;
        }
        else
        {
            _pending.Append(text, start, text.Length - start);
        }

        return lines;
    }

    public void Clear()
    {
        _pending.Clear();
        Overflowed = false;
    }

    private static void AddLine(List<string> lines, string line)
    {
        if (line.Length > 0)
            lines.Add(line);
    }
}
