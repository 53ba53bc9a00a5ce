using System.Buffers;
using System.Text;

namespace Valralin.TallySync.Tally;

/// <summary>
/// Repairs UTF-8 text that was decoded as Latin-1 or Windows-1252 on the way, so that "â‚¹" is
/// "₹" again and "CafÃ©" is "Café". Text that is already right is left as it is.
/// </summary>
public static class TextRepair
{
    /// <summary>Windows-1252 characters for bytes 0x80 to 0x9F; the five unassigned bytes map to themselves.</summary>
    private const string Cp1252High = "€\u0081‚ƒ„…†‡ˆ‰Š‹Œ\u008DŽ\u008F\u0090‘’“”•–—˜™š›œ\u009DžŸ";

    /// <summary>
    /// Replaces every run of characters whose bytes form one complete, valid UTF-8 sequence
    /// (2 to 4 bytes) with the character it encodes. A lone "é" or "Ã" is not such a run and stays.
    /// </summary>
    public static string FixUtf8Mojibake(string text)
    {
        // Every sequence starts with a lead byte C2..F4, which reads as 'Â'..'ô'.
        if (text.AsSpan().IndexOfAnyInRange('\u00C2', '\u00F4') < 0)
        {
            return text;
        }
        var result = new StringBuilder(text.Length);
        Span<byte> bytes = stackalloc byte[4];
        for (var i = 0; i < text.Length;)
        {
            var lead = ToByte(text[i]);
            var length = lead is >= 0xC2 and <= 0xDF ? 2 : lead is >= 0xE0 and <= 0xEF ? 3 : lead is >= 0xF0 and <= 0xF4 ? 4 : 0;
            if (length > 0 && i + length <= text.Length && Sequence(text.AsSpan(i, length), bytes[..length])
                && Rune.DecodeFromUtf8(bytes[..length], out var rune, out var used) == OperationStatus.Done && used == length)
            {
                result.Append(rune.ToString());
                i += length;
            }
            else
            {
                result.Append(text[i++]);
            }
        }
        return result.ToString();
    }

    /// <summary>The bytes of a lead character followed by continuation characters (0x80..0xBF) only.</summary>
    private static bool Sequence(ReadOnlySpan<char> chars, Span<byte> bytes)
    {
        for (var k = 0; k < chars.Length; k++)
        {
            var b = ToByte(chars[k]);
            if (b < 0 || k > 0 && b is < 0x80 or > 0xBF)
            {
                return false;
            }
            bytes[k] = (byte)b;
        }
        return true;
    }

    /// <summary>The byte a character came from under Latin-1 or Windows-1252, or -1 for any other character.</summary>
    private static int ToByte(char c) =>
        c is >= '\u0080' and <= '\u00FF' ? c : Cp1252High.IndexOf(c) is >= 0 and var i ? 0x80 + i : -1;
}
