using System;
using System.Collections.Generic;
using System.Linq;

#nullable disable

/// <summary>
/// Decodes text into bytes, each character giving its position in a fixed alphabet.
/// </summary>
internal static class CharTableDecoder
{
    private static readonly Dictionary<char, byte> CharValues;

    static CharTableDecoder()
    {
        // ToDictionary throws if the alphabet repeats a character, and the byte cast wraps
        // positions beyond 255.
        CharValues = StringTable.xsp(9730)
            .Select((character, index) => new CharBytePair<char, byte>(character, (byte)index))
            .ToDictionary(pair => pair.Char, pair => pair.Value);
    }

    /// <summary>
    /// Decodes every character of the given text; returns null for null text.
    /// </summary>
    public static byte[] DecodeBytes(string text)
    {
        // Null input yields null, while empty text yields an empty array.
        if (text == null)
        {
            return null;
        }

        byte[] bytes = new byte[text.Length];
        for (int index = ConstantTable.xsv(0); index < bytes.Length; index += ConstantTable.xsv(2))
        {
            bytes[index] = DecodeChar(text[index]);
        }

        return bytes;
    }

    private static byte DecodeChar(char character)
    {
        // Lookup uses the culture-sensitive upper-cased character, so only upper-case alphabet
        // entries can match.
        if (!CharValues.TryGetValue(char.ToUpper(character), out byte value))
        {
            throw new ArgumentException(StringTable.xsp(9763) + character, StringTable.xsp(9799));
        }

        return value;
    }
}
