/*
 * Represents a license as a kind plus key and signature text, converts it to and from a single
 * formatted string, and gives it value equality, hashing, copying and deconstruction. Parse and
 * ToKeyString are the two directions of one format: a trial is the literal "[Trial]", and a
 * licensed key is the key and signature joined by " - www - ". The constructor trims both text
 * parts, so keys read back from a formatted string compare equal regardless of surrounding spaces.
 * Equality and hashing also include ConcreteType, which keeps derived types apart.
 */
using System;
using System.Collections.Generic;

internal class LicenseKey : IEquatable<LicenseKey>
{
    private readonly LicenseKind _kind;

    private readonly string _key;

    private readonly string _signature;
    public LicenseKey(LicenseKind kind, string key, string signature)
    {
        _kind = kind;
        // Every path that builds a key through this constructor, including Parse and Create,
        // stores trimmed text, while null passes through unchanged.
        _key = ((key != null) ? key.Trim() : null);
        _signature = ((signature != null) ? signature.Trim() : null);
    }

    protected virtual Type ConcreteType => typeof(LicenseKey);

    public LicenseKind Kind
    {
        get => _kind;
        init => _kind = value;
    }

    /// <summary>
    /// Unlike Kind, Key and Signature have no init accessor, so only a constructor sets them.
    /// </summary>
    public string Key => _key;

    public string Signature => _signature;

    /// <summary>
    /// Always yields the Licensed kind, and both text parts are trimmed by the constructor.
    /// </summary>
    public static LicenseKey Create(string key, string signature)
    {
        return new LicenseKey(LicenseKind.Licensed, key, signature);
    }

    /// <summary>
    /// Example: Licensed with Key "ABC" and Signature "XYZ" gives "ABC - www - XYZ". A Licensed key
    /// missing either part, or a kind other than Trial or Licensed, yields an empty string, which
    /// Parse maps back to null.
    /// </summary>
    public string ToKeyString()
    {
        if (Kind == LicenseKind.Trial)
        {
            return "[Trial]";
        }
        if (Kind == LicenseKind.Licensed)
        {
            if (!string.IsNullOrEmpty(Key))
            {
                if (!string.IsNullOrEmpty(Signature))
                {
                    return Key + " - www - " + Signature;
                }
            }
        }
        return string.Empty;
    }

    /// <summary>
    /// Returns null for null, empty or whitespace input. The exact text "[Trial]" gives a trial
    /// with no key or signature, which equals Empty.
    /// </summary>
    public static LicenseKey Parse(string formattedKey)
    {
        if (string.IsNullOrWhiteSpace(formattedKey))
        {
            return null;
        }

        if (formattedKey == "[Trial]")
        {
            return new LicenseKey(LicenseKind.Trial, null, null);
        }

        // Expects the separator to be present. "ABC - www - XYZ" splits into two parts that the
        // constructor trims, and any parts after a second separator are ignored. Without a
        // separator the array has one element, and indexing array[1] throws
        // IndexOutOfRangeException.
        string[] array = formattedKey.Split(" - www - ", StringSplitOptions.None);
        return new LicenseKey(LicenseKind.Licensed, array[0], array[1]);
    }

    public override string ToString()
    {
        var stringBuilder = new System.Text.StringBuilder();
        stringBuilder.Append("LicenseKey");
        stringBuilder.Append(" { ");
        if (TryAppendFields(stringBuilder))
        {
            stringBuilder.Append(' ');
        }
        stringBuilder.Append('}');
        return stringBuilder.ToString();
    }
    protected virtual bool TryAppendFields(System.Text.StringBuilder stringBuilder)
    {
        System.Runtime.CompilerServices.RuntimeHelpers.EnsureSufficientExecutionStack();
        stringBuilder.Append("LicenseInscription");
        stringBuilder.Append(" = ");
        stringBuilder.Append(Kind.ToString());
        stringBuilder.Append(", ");
        stringBuilder.Append("LicenseUsername");
        stringBuilder.Append(" = ");
        // The object cast selects the Append(object) overload, and a null Key or Signature appends
        // nothing.
        stringBuilder.Append((object)Key);
        stringBuilder.Append(", ");
        stringBuilder.Append("LicenseOrganization");
        stringBuilder.Append(" = ");
        stringBuilder.Append((object)Signature);
        return true;
    }

    public static bool operator !=(LicenseKey left, LicenseKey right)
    {
        return !(left == right);
    }

    /// <summary>
    /// Reference-equal operands, including two nulls, are equal, and a null left is unequal to a
    /// non-null right. Otherwise the virtual Equals decides.
    /// </summary>
    public static bool operator ==(LicenseKey left, LicenseKey right)
    {
        if ((object)left != (object)right)
        {
            var result = (object)left != null;
            if (result)
            {
                return left.Equals(right);
            }
            return false;
        }
        return true;
    }

    public override int GetHashCode()
    {
        // Uses the same fold as LicenseDetails: ConcreteType, kind, key and signature in turn,
        // each step multiplying by the constant and adding the next hash, with wrapping int
        // arithmetic.
        return ((EqualityComparer<Type>.Default.GetHashCode(ConcreteType) * -1521134295 + EqualityComparer<LicenseKind>.Default.GetHashCode(_kind)) * -1521134295 + EqualityComparer<string>.Default.GetHashCode(_key)) * -1521134295 + EqualityComparer<string>.Default.GetHashCode(_signature);
    }

    public override bool Equals(object obj)
    {
        return Equals(obj as LicenseKey);
    }

    /// <summary>
    /// Compares kind first, then the trimmed key and signature using ordinal, case-sensitive string
    /// equality, so "abc" and "ABC" differ.
    /// </summary>
    public virtual bool Equals(LicenseKey other)
    {
        if ((object)this != (object)other)
        {
            var result = (object)other != null;
            if (result)
            {
                var result2 = ConcreteType == other.ConcreteType;
                if (result2)
                {
                    var result3 = EqualityComparer<LicenseKind>.Default.Equals(_kind, other._kind);
                    if (result3)
                    {
                        var result4 = EqualityComparer<string>.Default.Equals(_key, other._key);
                        if (result4)
                        {
                            return EqualityComparer<string>.Default.Equals(_signature, other._signature);
                        }
                    }
                }
            }
            return false;
        }
        return true;
    }

    public virtual LicenseKey Clone()
    {
        return new LicenseKey(this);
    }

    /// <summary>
    /// Copies the stored fields directly without trimming them again, since they were already
    /// trimmed when the original was built.
    /// </summary>
    protected LicenseKey(LicenseKey original)
    {
        _kind = original._kind;
        _key = original._key;
        _signature = original._signature;
    }

    public void Deconstruct(out LicenseKind kind, out string key, out string signature)
    {
        kind = Kind;
        key = Key;
        signature = Signature;
    }

    /// <summary>
    /// A single shared trial key with null parts. Its ToKeyString is "[Trial]", and it equals the
    /// result of Parse("[Trial]").
    /// </summary>
    public static readonly LicenseKey Empty = new LicenseKey(LicenseKind.Trial, null, null);
}
