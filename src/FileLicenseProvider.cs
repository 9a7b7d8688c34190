/*
 * Reads, validates, saves and deletes license keys kept as one-line text files, and plugs into the
 * component-model licensing system through the GetLicense override. Activation first loads
 * protected settings into a static session that all instances share, then parses the key. File
 * paths are built from a directory looked up per licensing context, joined with either a
 * caller-given file name or a name made from the type. DES encryption and decryption share static
 * key and IV fields. File read and write errors are rethrown or logged depending on a helper flag.
 */
using Microsoft.Extensions.Logging;
using System;
using System.ComponentModel;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;

internal partial class FileLicenseProvider : System.ComponentModel.LicenseProvider {

    private readonly ILogger logger;
    private const string KeyAlphabet = "23456789ABCDEFGHJKLMNPQRSTUVWXYZ";
    /// <summary>
    /// desKey and desIv are static and shared by EncryptWithDes and DecryptWithDes; PrepareSession
    /// also reads desKey.
    /// </summary>
    private static byte[] desKey;
    private static byte[] desIv;
    /// <summary>
    /// Static, so every provider instance sees whichever session was loaded or assigned last.
    /// </summary>
    private static ProtectedSettings currentSession;

    public FileLicenseProvider(ILoggerFactory loggerFactory) {
        logger = loggerFactory.CreateLogger("LicenseProvider");
    }

    /// <summary>
    /// The session is replaced only after LoadXml returns, so a parse failure leaves the previous
    /// session in place.
    /// </summary>
    public static void InitializeSession(string settingsData) {
        ProtectedSettings settings = new ProtectedSettings();
        settings.LoadXml(settingsData);
        currentSession = settings;
    }

    public static ProtectedSettings CurrentSession {
        get {
            return currentSession;
        }
        set {
            currentSession = value;
        }
    }

    /// <summary>
    /// Key bytes come from the settings' Description and Level and go to FormatCode with the UTF-8
    /// input; null input is treated as empty, so null and "" give the same code.
    /// </summary>
    public virtual string ComputeCode(ProtectedSettings settings, string input, int size) {
        if (settings == null) {
            throw new ArgumentNullException("badalihitniriDsseLatpir");
        }
        if (settings.Description == null) {
            throw new InvalidOperationException("redrOytilneLsesatpirmunesruateihidTl");
        }
        if (input == null) {
            input = string.Empty;
        }
        byte[] keyBytes = GetKeyBytes(settings.Description, settings.Level);
        byte[] inputBytes = Encoding.UTF8.GetBytes(input);
        return FormatCode(settings, keyBytes, inputBytes, size);
    }

    /// <summary>
    /// Returns whatever message ReadLicenseKey leaves in design-time mode, or null if it sets none.
    /// </summary>
    public virtual string ValidateLicenseKey(string licenseKey) {
        string message = null;
        ReadLicenseKey(licenseKey, LicenseUsageMode.Designtime, true, ref message);
        return message;
    }

    public virtual void SaveLicense(System.Type type, ProductLicense license) {
        if (license == null) {
            throw new ArgumentNullException("nesegpipueLanetisnLelensce");
        }
        string fileName = GetLicenseFileName(LicenseManager.CurrentContext, type);
        WriteKeyFile(fileName, license.LicenseKey);
    }

    /// <summary>
    /// Only a key that parses is saved; otherwise null is returned and no file is written.
    /// </summary>
    public virtual ProductLicense ImportLicense(System.Type type, string licenseKey) {
        ProductLicense license = ParseLicense(licenseKey);
        if (license != null) {
            SaveLicense(type, license);
        }
        return license;
    }

    public virtual void SaveLicenseFile(string fileName, ProductLicense license) {
        if (license == null) {
            throw new ArgumentNullException("nesegpipueLanetisnLleynk");
        }
        string directory = GetSavedLicenseKeyName(LicenseManager.CurrentContext, null);
        string path = Path.Combine(directory, fileName);
        WriteKeyFile(path, license.LicenseKey);
    }

    public virtual ProductLicense ImportLicenseFile(string fileName, string licenseKey) {
        ProductLicense license = ParseLicense(licenseKey);
        if (license != null) {
            SaveLicenseFile(fileName, license);
        }
        return license;
    }

    public virtual void DeleteLicense(System.Type type) {
        string fileName = GetLicenseFileName(LicenseManager.CurrentContext, type);
        LicenseFileHelper.wcn(fileName);
    }

    public virtual void DeleteLicenseFile(string fileName) {
        string directory = GetSavedLicenseKeyName(LicenseManager.CurrentContext, null);
        string path = Path.Combine(directory, fileName);
        LicenseFileHelper.wcn(path);
    }

    public ProductLicense ParseLicense(string licenseKey) {
        string message = null;
        return ReadLicenseKey(licenseKey, LicenseManager.CurrentContext.UsageMode, false, ref message);
    }

    /// <summary>
    /// The settings are loaded into the static session before the key is parsed.
    /// </summary>
    public ProductLicense ActivateLicense(string settingsData, string licenseKey) {
        InitializeSession(settingsData);
        return ParseLicense(licenseKey);
    }

    public virtual ProductLicense GetLicense(string fileName) {
        string directory = GetSavedLicenseKeyName(LicenseManager.CurrentContext, null);
        string path = Path.Combine(directory, fileName);
        string licenseKey = ReadKeyFile(path);
        return ParseLicense(licenseKey);
    }

    public ProductLicense ActivateLicenseFile(string settingsData, string fileName) {
        InitializeSession(settingsData);
        return GetLicense(fileName);
    }

    /// <summary>
    /// Outside design time the key saved in the context is tried first, and any exception there is
    /// swallowed so the code falls back to the key file for the type. A null result throws
    /// LicenseException only when allowExceptions is true; otherwise null is returned.
    /// </summary>
    public override License GetLicense(LicenseContext context, Type type, object instance, bool allowExceptions) {
        ProductLicense license = null;
        if (context.UsageMode != LicenseUsageMode.Designtime) {
            try {
                string savedKey = context.GetSavedLicenseKey(type, null);
                license = ReadLicenseKey(savedKey, context, type);
            } catch {
            }
        }
        if (license == null) {
            string fileName = GetLicenseFileName(context, type);
            string licenseKey = ReadKeyFile(fileName);
            license = ReadLicenseKey(licenseKey, context, type);
        }
        if (license == null && allowExceptions) {
            throw new System.ComponentModel.LicenseException(type, instance, "rorrEgnedseLislsnesececnt");
        }
        return license;
    }

    [Obsolete("LicenseUtilities.GetSavedLicenseKey is obsolete on .net 5")]
    public virtual ProductLicense GetLicense(LicenseContext context, Assembly assembly, Type type) {
        if (assembly == null) {
            return null;
        }
        string licenseKey = LicenseFileHelper.wcm(assembly, type);
        return ReadLicenseKey(licenseKey, context, type);
    }

    /// <summary>
    /// Text made here decrypts only with the same static key and IV pair; the helper turns the
    /// cipher bytes into text according to options.
    /// </summary>
    protected internal virtual string EncryptWithDes(byte[] data, CipherOptions options) {
        DES des = DES.Create();
        des.IV = desIv;
        des.Key = desKey;
        byte[] encrypted = des.CreateEncryptor().TransformFinalBlock(data, 0, data.Length);
        return LicenseFileHelper.wcb(encrypted, options);
    }

    protected internal virtual byte[] DecryptWithDes(string text, CipherOptions options) {
        byte[] data = LicenseFileHelper.wcc(text, options);
        DES des = DES.Create();
        des.IV = desIv;
        des.Key = desKey;
        return des.CreateDecryptor().TransformFinalBlock(data, 0, data.Length);
    }

    /// <summary>
    /// A 7-byte key gets a zero eighth byte, so bytes 1..7 become 1..7,0; any other length is
    /// returned unchanged.
    /// </summary>
    private static byte[] PadKey(byte[] key) {
        if (key.Length == 7) {
            byte[] padded = new byte[8];
            System.Array.Copy(key, 0, padded, 0, key.Length);
            return padded;
        }
        return key;
    }

    /// <summary>
    /// The first seven bytes of the padded key become an IV with a zero last byte. The key is
    /// encrypted with desKey, and the first Level bytes of the result are copied into a buffer
    /// whose size the helper sets. That buffer and the key then pass through the helper with the
    /// RSA provider before being stored in settings.
    /// </summary>
    internal static void PrepareSession(ProtectedSettings settings) {
        byte[] key = PadKey(GetKeyBytes(settings.Description, settings.Level));
        byte[] iv = new byte[8];
        System.Array.Copy(key, 0, iv, 0, 7);
        DES des = DES.Create();
        des.IV = iv;
        des.Key = desKey;
        byte[] encrypted = des.CreateEncryptor().TransformFinalBlock(key, 0, key.Length);
        byte[] sessionIv = new byte[LicenseFileHelper.wcq(settings.Level)];
        System.Array.Copy(encrypted, 0, sessionIv, 0, settings.Level);
        sessionIv = PadKey(sessionIv);
        settings.Iv = LicenseFileHelper.wce(settings.RsaProvider, sessionIv);
        settings.Key = LicenseFileHelper.wce(settings.RsaProvider, key);
    }

    /// <summary>
    /// Only the first line is read; a missing or empty file gives null. Errors are rethrown unless
    /// the helper flag is set, in which case they are logged and null is returned.
    /// </summary>
    protected virtual string ReadKeyFile(string path) {
        string licenseKey = null;
        try {
            if (File.Exists(path)) {
                var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
                using (var reader = new StreamReader(stream)) {
                    licenseKey = reader.ReadLine();
                }
            }
        } catch (Exception ex) {
            if (!LicenseFileHelper.xyo)
                throw;
            string message = string.Format(LicenseMessages.ReadErrorFormat, ex.Message, path);
            LogMessage(LicenseMessages.ReadErrorTitle, message);
        }
        return licenseKey;
    }

    /// <summary>
    /// The directory is created if absent, then the file is created or truncated and held unshared
    /// while the key is written as one line. Errors follow the same rule as ReadKeyFile.
    /// </summary>
    protected virtual void WriteKeyFile(string path, string licenseKey) {
        try {
            string directory = Path.GetDirectoryName(path);
            if (!Directory.Exists(directory)) {
                Directory.CreateDirectory(directory);
            }

            {
                var stream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None);
                using (var writer = new StreamWriter(stream)) {
                    writer.WriteLine(licenseKey);
                }
            }
        } catch (Exception ex) {
            if (!LicenseFileHelper.xyo)
                throw;
            string message = string.Format(LicenseMessages.WriteErrorFormat, ex.Message, path);
            LogMessage(LicenseMessages.WriteErrorTitle, message);
        }
    }

    protected virtual string GetSavedLicenseKeyName(LicenseContext context, Type type) {
        return LicenseFileHelper.wcp(context, type);
    }

    protected virtual string GetLicenseFileName(LicenseContext context, Type type) {
        string directory = GetSavedLicenseKeyName(context, type);
        // type.FullName is read, so a null type fails here, unlike the directory lookups that pass
        // null.
        return string.Format("Bp.smr.ltai0ayecLa.nkbe", directory, type.FullName);
    }

    protected virtual void LogMessage(string title, string message) {
        // The title is a format string filled with the session name, or with the default name when
        // no session is loaded.
        string source = CurrentSession != null ? CurrentSession.Name : LicenseMessages.DefaultSourceName;
        LicenseFileHelper.wco(string.Format(title, source), message);
    }
}
