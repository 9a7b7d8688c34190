/*
 * Holds a named group of settings: a level, two flags, a category, an RSA provider, and a key and
 * IV that FileLicenseProvider.PrepareSession fills in when they are read while null. Changing
 * Description or Level clears the cached key and IV, so the next read of Key or Iv prepares them
 * again. Changing Description also replaces the RSA provider. LoadXml feeds a string to
 * ReadProperties, which matches each child element by name and fails on any unknown one. ToXml
 * runs WriteProperties into a string, and because it reads Key and Iv, writing can trigger that
 * preparation.
 */
using System;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Xml;

internal class ProtectedSettings
{
    private string mName;
    private string mDescription;
    private int mLevel;
    private bool mIsEnabled;
    private CipherOptions mCategory;
    private bool mIsLocked;
    private RSACryptoServiceProvider mRsaProvider;
    private byte[] mKey;
    private byte[] mIv;

    public string Name
    {
        get => mName;

        set => mName = value;
    }

    public string Description
    {
        get => mDescription;

        set
        {
            // Only a real change resets state. Assigning the same text keeps the current provider,
            // key and IV.
            if (value != mDescription)
            {
                mDescription = value;
                mRsaProvider = LicenseFileHelper.wcd();
                mKey = null;
                mIv = null;
            }
        }
    }

    public int Level
    {
        get => mLevel;

        set
        {
            // Values outside the inclusive range given by the two table constants are rejected
            // before any field changes.
            if (value < ConstantTable.xsv(7) || value > ConstantTable.xsv(8))
                throw new ArgumentOutOfRangeException(StringTable.xsp(12178), StringTable.xsp(12198));

            if (value != mLevel)
            {
                mLevel = value;
                mKey = null;
                mIv = null;
            }
        }
    }

    public CipherOptions Category
    {
        get => mCategory;

        set => mCategory = value;
    }

    public bool IsEnabled
    {
        get => mIsEnabled;

        set => mIsEnabled = value;
    }

    public bool IsLocked
    {
        get => mIsLocked;

        set => mIsLocked = value;
    }

    public int LockState
    {
        get
        {
            // Maps the lock flag to one of two table constants, so callers get a number rather
            // than a bool.
            if (!mIsLocked)
                return ConstantTable.xsv(9);
            return ConstantTable.xsv(10);
        }
    }

    internal RSACryptoServiceProvider RsaProvider
    {
        get => mRsaProvider;
    }

    internal byte[] Key
    {
        get
        {
            // Null means the key was never prepared or was cleared by a Description or Level
            // change. The getter returns whatever the field holds after the prepare call.
            if (mKey == null)
                FileLicenseProvider.PrepareSession(this);
            return mKey;
        }

        set => mKey = value;
    }

    internal byte[] Iv
    {
        get
        {
            if (mIv == null)
                FileLicenseProvider.PrepareSession(this);
            return mIv;
        }

        set => mIv = value;
    }

    public virtual void LoadXml(string xml)
    {
        // The string is parsed as XML text of the node type given by the table constant, with no
        // parser context.
        XmlTextReader reader = new XmlTextReader(xml, (XmlNodeType)ConstantTable.xsv(2), null);
        // A DTD in the input makes reading fail, and no external resource is fetched while
        // parsing.
        reader.DtdProcessing = DtdProcessing.Prohibit;
        reader.XmlResolver = null;
        ReadProperties(reader);
        reader.Close();
    }

    public virtual string ToXml(bool includeDescription)
    {
        StringWriter stringWriter = new StringWriter();
        XmlTextWriter writer = new XmlTextWriter(stringWriter);
        WriteProperties(writer, includeDescription);
        // Closing the writer first flushes its buffered output into the StringWriter, so the text
        // read next is complete.
        writer.Close();
        string result = stringWriter.ToString();
        stringWriter.Close();
        return result;
    }

    public virtual void ReadProperties(XmlReader reader)
    {
        // Consumes the wrapper element. The loop then handles child start elements until the
        // matching end element is reached.
        reader.ReadStartElement();
        while (reader.IsStartElement())
        {
            string localName = reader.Name;
            if (localName != null)
            {
                char first;
                // Dispatches first on the name length offset by a table constant, then on the
                // first character, then on an exact string compare. Each match reads its element,
                // which advances the reader, and continues the loop.
                switch (localName.Length - ConstantTable.xsv(11))
                {
                    case 0:
                        first = localName[0];
                        if (first == ConstantTable.xsv(14))
                        {
                            if (localName == StringTable.xsp(12243))
                            {
                                LicenseFileHelper.wbw(mRsaProvider, reader, StringTable.xsp(12243));
                                continue;
                            }
                        }
                        else if (first == ConstantTable.xsv(12))
                        {
                            if (localName == StringTable.xsp(12263))
                            {
                                // Parsed with the invariant culture and stored straight into the
                                // field. As a result, the Level setter's range check and key reset
                                // do not run here.
                                mLevel = int.Parse(reader.ReadElementString(), CultureInfo.InvariantCulture);
                                continue;
                            }
                        }
                        else if (first == ConstantTable.xsv(13))
                        {
                            if (localName == StringTable.xsp(12239))
                            {
                                mName = reader.ReadElementString();
                                continue;
                            }
                        }
                        break;

                    case 4:
                        first = localName[0];
                        if (first == ConstantTable.xsv(15))
                        {
                            if (localName == StringTable.xsp(12283))
                            {
                                mKey = LicenseFileHelper.wbt(reader, StringTable.xsp(12283));
                                continue;
                            }
                        }
                        else if (first == ConstantTable.xsv(13))
                        {
                            if (localName == StringTable.xsp(12267))
                            {
                                mDescription = reader.ReadElementString();
                                continue;
                            }
                        }
                        break;

                    case 5:
                        if (localName == StringTable.xsp(12043))
                        {
                            mIv = LicenseFileHelper.wbt(reader, StringTable.xsp(12043));
                            continue;
                        }
                        break;

                    case 8:
                        if (localName == StringTable.xsp(12068))
                        {
                            mIsEnabled = bool.Parse(reader.ReadElementString());
                            continue;
                        }
                        break;

                    case 1:
                        if (localName == StringTable.xsp(12080))
                        {
                            // Enum.Parse throws if the text is neither a member name nor a numeric
                            // value of the enum.
                            mCategory = Enum.Parse<CipherOptions>(reader.ReadElementString());
                            continue;
                        }
                        break;

                    case 2:
                        if (localName == StringTable.xsp(12101))
                        {
                            mIsLocked = bool.Parse(reader.ReadElementString());
                            continue;
                        }
                        break;
                }
            }
            // An element that matched no branch falls through to here, so any unknown child aborts
            // the whole read.
            string text = StringTable.xsp(12107);
            throw new InvalidOperationException(string.Format(text, reader.Name));
        }
        reader.ReadEndElement();
    }

    public virtual void WriteProperties(XmlWriter writer, bool includeDescription)
    {
        // Key and Iv below go through their getters, so writing may prepare them.
        // Convert.ToBase64String throws if either is still null afterwards.
        writer.WriteStartElement(StringTable.xsp(11925));
        writer.WriteElementString(StringTable.xsp(11953), Name);
        if (includeDescription)
            writer.WriteElementString(StringTable.xsp(11981), Description);
        // Whether the provider is written with private parts is decided by the same flag that
        // controls writing Description.
        LicenseFileHelper.wbv(RsaProvider, writer, StringTable.xsp(11997), includeDescription);
        writer.WriteElementString(StringTable.xsp(11828), Convert.ToBase64String(Key));
        writer.WriteElementString(StringTable.xsp(12029), Convert.ToBase64String(Iv));
        writer.WriteElementString(StringTable.xsp(12001), Level.ToString(CultureInfo.InvariantCulture));
        // IsEnabled is written only when true, and Category only when nonzero. When these elements
        // are absent, a reader leaves those fields at their constructor values.
        if (IsEnabled)
            writer.WriteElementString(StringTable.xsp(11844), IsEnabled.ToString(CultureInfo.InvariantCulture));
        if (Category != 0)
            writer.WriteElementString(StringTable.xsp(11856), Category.ToString());
        // IsLocked is written only when the flag is false.
        if (!IsLocked)
            writer.WriteElementString(StringTable.xsp(11894), IsLocked.ToString(CultureInfo.InvariantCulture));
        writer.WriteEndElement();
    }

    public ProtectedSettings()
    {
        // A new instance starts at the lowest Level the setter accepts. The lock flag is true when
        // the table constant is nonzero.
        mLevel = ConstantTable.xsv(7);
        mIsLocked = ConstantTable.xsv(2) != 0;
        mRsaProvider = LicenseFileHelper.wcd();
    }
}
