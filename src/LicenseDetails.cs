/*
 * Holds an immutable set of license properties (an enabled flag, an optional expiry date, an
 * optional seat count and an edition string) with value equality, hashing, copying, deconstruction
 * and a readable text form. The fields are set once, by the public constructor, the protected copy
 * constructor or init accessors, and every member reads them back. The == and != operators and the
 * object Equals overload all route to the typed Equals. That method also requires both objects to
 * report the same ConcreteType, so a derived type can keep its instances apart from base ones.
 */
using System;
using System.Collections.Generic;
using System.Text;

internal class LicenseDetails : IEquatable<LicenseDetails>
{
    private readonly bool _isEnabled;
    private readonly DateOnly? _expiryDate;
    private readonly int? _maxSeats;
    private readonly string _edition;
    public LicenseDetails(bool isEnabled, DateOnly? expiryDate, int? maxSeats, string edition)
    {
        _isEnabled = isEnabled;
        _expiryDate = expiryDate;
        _maxSeats = maxSeats;
        _edition = edition;
    }

    /// <summary>
    /// Mixed into both equality and the hash, so a derived class that overrides it makes its
    /// instances unequal to base instances with identical field values.
    /// </summary>
    protected virtual Type ConcreteType => typeof(LicenseDetails);

    public bool IsEnabled
    {
        get => _isEnabled;
        // Init accessors may write readonly fields, so an object initializer can replace a
        // constructor argument, but nothing can change the value after construction.
        init => _isEnabled = value;
    }

    public DateOnly? ExpiryDate
    {
        get => _expiryDate;
        init => _expiryDate = value;
    }

    public int? MaxSeats
    {
        get => _maxSeats;
        init => _maxSeats = value;
    }

    public string Edition
    {
        get => _edition;
        init => _edition = value;
    }

    public override string ToString()
    {
        var stringBuilder = new StringBuilder();
        stringBuilder.Append("ProductLicense");
        stringBuilder.Append(" { ");
        // TryAppendFields here always returns true, so the text always has a space before the
        // closing brace.
        if (TryAppendFields(stringBuilder))
        {
            stringBuilder.Append(' ');
        }
        stringBuilder.Append('}');
        return stringBuilder.ToString();
    }
    /// <summary>
    /// Writes each field as a label = value pair, with pairs separated by commas. An ExpiryDate or
    /// MaxSeats without a value prints nothing after its label, because Nullable ToString returns
    /// an empty string in that case.
    /// </summary>
    protected virtual bool TryAppendFields(StringBuilder stringBuilder)
    {
        // Throws InsufficientExecutionStackException when the stack is nearly exhausted, so deeply
        // nested ToString calls fail with that exception rather than a stack overflow.
        System.Runtime.CompilerServices.RuntimeHelpers.EnsureSufficientExecutionStack();
        stringBuilder.Append("IsTrial");
        stringBuilder.Append(" = ");
        stringBuilder.Append(IsEnabled.ToString());
        stringBuilder.Append(", ");
        stringBuilder.Append("ValidUntil");
        stringBuilder.Append(" = ");
        stringBuilder.Append(ExpiryDate.ToString());
        stringBuilder.Append(", ");
        stringBuilder.Append("ExpiryWarningDays");
        stringBuilder.Append(" = ");
        stringBuilder.Append(MaxSeats.ToString());
        stringBuilder.Append(", ");
        stringBuilder.Append("Brand");
        stringBuilder.Append(" = ");
        stringBuilder.Append(Edition);
        return true;
    }

    public static bool operator !=(LicenseDetails left, LicenseDetails right)
    {
        return !(left == right);
    }

    /// <summary>
    /// Reference-equal operands, including two nulls, are equal, and a null left with a non-null
    /// right is unequal. Otherwise the virtual typed Equals decides, so overrides apply.
    /// </summary>
    public static bool operator ==(LicenseDetails left, LicenseDetails right)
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
        // Folds the ConcreteType hash and then each field hash in declaration order: the running
        // value is multiplied by the constant and the next hash is added. The int arithmetic wraps
        // on overflow in the default unchecked context, and null values hash to 0 through
        // EqualityComparer.
        return (((EqualityComparer<Type>.Default.GetHashCode(ConcreteType) * -1521134295 + EqualityComparer<bool>.Default.GetHashCode(_isEnabled)) * -1521134295 + EqualityComparer<DateOnly?>.Default.GetHashCode(_expiryDate)) * -1521134295 + EqualityComparer<int?>.Default.GetHashCode(_maxSeats)) * -1521134295 + EqualityComparer<string>.Default.GetHashCode(_edition);
    }

    public override bool Equals(object obj)
    {
        // The as cast turns any argument that is not a LicenseDetails into null, which the typed
        // overload treats as unequal.
        return Equals(obj as LicenseDetails);
    }

    public virtual bool Equals(LicenseDetails other)
    {
        // The same reference returns true at once. Otherwise other must be non-null and of the
        // same ConcreteType, and the fields are compared one by one, stopping at the first
        // difference.
        if ((object)this != (object)other)
        {
            var result = (object)other != null;
            if (result)
            {
                var result2 = ConcreteType == other.ConcreteType;
                if (result2)
                {
                    var result3 = EqualityComparer<bool>.Default.Equals(_isEnabled, other._isEnabled);
                    if (result3)
                    {
                        var result4 = EqualityComparer<DateOnly?>.Default.Equals(_expiryDate, other._expiryDate);
                        if (result4)
                        {
                            var result5 = EqualityComparer<int?>.Default.Equals(_maxSeats, other._maxSeats);
                            if (result5)
                            {
                                return EqualityComparer<string>.Default.Equals(_edition, other._edition);
                            }
                        }
                    }
                }
            }
            return false;
        }
        return true;
    }

    public virtual LicenseDetails Clone()
    {
        // Copies through the protected constructor, which copies the four fields directly, so the
        // copy shares the same Edition string reference.
        return new LicenseDetails(this);
    }

    protected LicenseDetails(LicenseDetails original)
    {
        _isEnabled = original._isEnabled;
        _expiryDate = original._expiryDate;
        _maxSeats = original._maxSeats;
        _edition = original._edition;
    }

    /// <summary>
    /// Supports positional deconstruction such as var (enabled, expiry, seats, edition) = details,
    /// with values read through the public properties in constructor parameter order.
    /// </summary>
    public void Deconstruct(out bool isEnabled, out DateOnly? expiryDate, out int? maxSeats, out string edition)
    {
        isEnabled = IsEnabled;
        expiryDate = ExpiryDate;
        maxSeats = MaxSeats;
        edition = Edition;
    }
}
