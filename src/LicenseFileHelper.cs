/*
 * Static helpers for the licence provider: removing and looking up licence files, Base64 or hex
 * text for cipher bytes, RSA encryption and XML key round trips, an installation fingerprint and
 * logging. None of the methods reads or writes a field.
 */
using System.ComponentModel;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Xml;

/// <summary>
/// File, text and key helpers of the licence provider.
/// </summary>
internal static class LicenseFileHelper
{
    /// <summary>
    /// Read and write errors of licence files are logged instead of thrown.
    /// </summary>
    public static readonly bool xyo = true;

    public static void wcn(string path)
    {
        if (File.Exists(path))
            File.Delete(path);
    }

    /// <summary>
    /// Returns only the first line of the resource named by the type's full name plus ".lic", or
    /// null when the assembly has no such resource.
    /// </summary>
    public static string wcm(Assembly assembly, Type type)
    {
        using var stream = assembly.GetManifestResourceStream(type.FullName + ".lic");
        return stream == null ? null : new StreamReader(stream).ReadLine();
    }

    /// <summary>
    /// Hex output is upper case with no separators; wcc takes hex in either case and throws
    /// FormatException on text that is not valid for the chosen form.
    /// </summary>
    public static string wcb(byte[] data, CipherOptions options) =>
        options == CipherOptions.Hex ? Convert.ToHexString(data) : Convert.ToBase64String(data);

    public static byte[] wcc(string text, CipherOptions options) =>
        options == CipherOptions.Hex ? Convert.FromHexString(text) : Convert.FromBase64String(text);

    public static int wcq(int level) => level;

    /// <summary>
    /// OAEP with SHA-1 leaves room for the key size minus 42 bytes, so a 1024-bit key takes at most
    /// 86 bytes of data and longer data throws.
    /// </summary>
    public static byte[] wce(RSACryptoServiceProvider rsa, byte[] data) => rsa.Encrypt(data, RSAEncryptionPadding.OaepSHA1);

    public static RSACryptoServiceProvider wcd() => new RSACryptoServiceProvider();

    /// <summary>
    /// The reader must sit on an element that wbv wrote, and reading its inner XML moves the reader
    /// past that element.
    /// </summary>
    public static void wbw(RSACryptoServiceProvider rsa, XmlReader reader, string name) => rsa.FromXmlString(reader.ReadInnerXml());

    public static byte[] wbt(XmlReader reader, string name) => Convert.FromBase64String(reader.ReadElementString(name));

    public static void wbv(RSACryptoServiceProvider rsa, XmlWriter writer, string name, bool includePrivate)
    {
        writer.WriteStartElement(name);
        writer.WriteRaw(rsa.ToXmlString(includePrivate));
        writer.WriteEndElement();
    }

    /// <summary>
    /// The installation's fingerprint: a number below 1000 taken from the hash of its id.
    /// </summary>
    public static string wbq(string installationId) =>
        (BitConverter.ToUInt32(SHA256.HashData(Encoding.UTF8.GetBytes(installationId ?? string.Empty))) % 1000).ToString();

    public static void wco(string title, string message) =>
        Oblatix.ManicTime.Shared.Logging.ApplicationLog.WriteInfo(title + ": " + message);

    public static string wcp(LicenseContext context, Type type) => Oblatix.ManicTime.Server.Data.DataDirectoryProvider.DataDirectory;
}
