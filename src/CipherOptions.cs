/// <summary>
/// How encrypted licence bytes are written as text.
/// </summary>
internal enum CipherOptions
{
    Base64,
    Hex
}

internal record struct CharBytePair<TChar, TValue>(TChar Char, TValue Value);
