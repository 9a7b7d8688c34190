using Oblatix.ManicTime.Server.ClientSettings.Dto;

/// <summary>
/// Refuses stored licence text that LicenseKey.Parse cannot read: anything but empty text, the
/// trial marker, or a key and a signature around the separator.
/// </summary>
internal static class LicenseValidator
{
    public static void Validate(ClientSettingsLicensingDto? licensing)
    {
        var text = licensing?.License;
        if (string.IsNullOrWhiteSpace(text) || text == "[Trial]")
            return;

        var parts = text.Split(" - www - ");
        if (parts.Length < 2 || string.IsNullOrWhiteSpace(parts[0]) || string.IsNullOrWhiteSpace(parts[1]))
            throw new InvalidOperationException("The stored licence cannot be read.");
    }
}
