/// <summary>
/// Holds shared log and error texts, each starting as an empty string. As public static fields they
/// can be replaced from anywhere; until then, formatting them yields empty text.
/// </summary>
internal static class LicenseMessages {

    public static string ReadErrorFormat;
    public static string ReadErrorTitle;
    public static string ErrorTitle;
    public static string PlaceholderText;
    public static string DefaultSourceName;
    public static string WriteErrorFormat;
    public static string WriteErrorTitle;

    static LicenseMessages() {
        ReadErrorFormat = string.Empty;
        ReadErrorTitle = string.Empty;
        ErrorTitle = string.Empty;
        PlaceholderText = string.Empty;
        DefaultSourceName = string.Empty;
        WriteErrorFormat = string.Empty;
        WriteErrorTitle = string.Empty;
    }
}
