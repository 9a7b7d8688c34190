using System.ComponentModel;
using System.Security.Cryptography;
using System.Text;

internal partial class FileLicenseProvider
{
    protected virtual ProductLicense ReadLicenseKey(string licenseKey, LicenseContext context, Type type)
    {
        string message = null;
        return ReadLicenseKey(licenseKey, context.UsageMode, false, ref message);
    }

    /// <summary>
    /// Decrypts the key with the current session's key; the text it holds names the licence. A
    /// key that does not decrypt gives null, with the reason in message.
    /// </summary>
    protected virtual ProductLicense ReadLicenseKey(string licenseKey, LicenseUsageMode usageMode, bool validateOnly, ref string message)
    {
        ProtectedSettings settings = CurrentSession;
        if (settings == null || string.IsNullOrWhiteSpace(licenseKey))
        {
            message = LicenseMessages.PlaceholderText;
            return null;
        }
        try
        {
            desKey = PadKey(GetKeyBytes(settings.Description, settings.Level));
            desIv = desKey;
            byte[] data = DecryptWithDes(licenseKey.Replace("-", string.Empty), settings.Category);
            return new ProductLicense(licenseKey, 1, Encoding.UTF8.GetString(data));
        }
        catch (Exception ex) when (ex is CryptographicException or FormatException)
        {
            message = ex.Message;
            return null;
        }
    }

    private static byte[] GetKeyBytes(string description, int level) => SHA1.HashData(Encoding.UTF8.GetBytes(description))[..level];

    /// <summary>
    /// One alphabet character for each of the first size bytes of the input's keyed hash.
    /// </summary>
    private string FormatCode(ProtectedSettings settings, byte[] keyBytes, byte[] inputBytes, int size)
    {
        byte[] hash = HMACSHA1.HashData(keyBytes, inputBytes);
        return new string(hash.Take(size).Select(b => KeyAlphabet[b % KeyAlphabet.Length]).ToArray());
    }
}
