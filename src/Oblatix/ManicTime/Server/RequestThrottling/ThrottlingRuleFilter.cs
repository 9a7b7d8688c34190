/*
 * Describes which requests a rule matches by request kind, method and path, and supplies an
 * equality comparer for finding equivalent filters.
 */
namespace Oblatix.ManicTime.Server.RequestThrottling;

public class ThrottlingRuleFilter{
    public ThrottlingRuleFilter(HttpRequestType? type, string? method, string? path){
        Type = type;
        Method = method;
        Path = path;
    }

    public HttpRequestType? Type{ get; }
    public string? Method{ get; }
    public string? Path{ get; }

    /// <summary>
    /// Every part is null, so this filter restricts nothing.
    /// </summary>
    public static readonly ThrottlingRuleFilter AllRequests = new ThrottlingRuleFilter(null, null, null);
}

/// <summary>
/// Treats filters as the same when type is equal and method and path match ignoring case.
/// </summary>
public class ThrottlingRuleFilterEquivalentComparer : IEqualityComparer<ThrottlingRuleFilter>{
    public bool Equals(ThrottlingRuleFilter? x, ThrottlingRuleFilter? y){
        return ReferenceEquals(x, y) ||
            x is not null && y is not null && x.Type == y.Type
            && EqualIgnoringCase(x.Method, y.Method)
            && EqualIgnoringCase(x.Path, y.Path);
    }

    /// <summary>
    /// Method and path are hashed ignoring case, so filters the comparer calls equal get equal
    /// hashes; a null part hashes as null.
    /// </summary>
    public int GetHashCode(ThrottlingRuleFilter obj){
        return (obj.Type, obj.Method?.GetHashCode(StringComparison.OrdinalIgnoreCase), obj.Path?.GetHashCode(StringComparison.OrdinalIgnoreCase)).GetHashCode();
    }

    private static bool EqualIgnoringCase(string? a, string? b){
        // Null equals only null; a null string and a non-null string never match.
        return a is null && b is null || a is not null && b is not null && a.Equals(b, StringComparison.OrdinalIgnoreCase);
    }
}
