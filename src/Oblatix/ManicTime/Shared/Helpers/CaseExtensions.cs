namespace Oblatix.ManicTime.Shared.Helpers;

/// <summary>
/// Only the first character changes case; an empty string is returned as it is.
/// </summary>
public static class CaseExtensions
{
    public static string ToCamelCase(this string value)
    {
        return value.Length == 0 ? value : char.ToLowerInvariant(value[0]) + value[1..];
    }

    public static string ToPascalCase(this string value)
    {
        return value.Length == 0 ? value : char.ToUpperInvariant(value[0]) + value[1..];
    }
}
