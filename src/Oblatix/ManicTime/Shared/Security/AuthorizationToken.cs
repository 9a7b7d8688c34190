using System.Text.Json.Serialization;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Shared.Security;

/// <summary>
/// Serialized by member name, so renaming a member changes the JSON text.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter<Operation>))]
public enum Operation
{
    ReadLicenseInfo,
    ManageUsers,
    Delete,
    Download,
    ReportsViewAll
}

/// <summary>
/// The operations that the signed-in user's server roles grant.
/// </summary>
public class AuthorizationToken
{
    /// <summary>
    /// Grants no operation, so every check against it fails.
    /// </summary>
    public static readonly AuthorizationToken NotSet = new([]);

    public AuthorizationToken(IEnumerable<Operation> operations)
    {
        // Copied into a set, so duplicates collapse and later changes to the source do not affect
        // the token.
        Operations = operations.ToHashSet();
    }

    public IReadOnlySet<Operation> Operations { get; }

    public bool IsAuthorized(Operation operation) => Operations.Contains(operation);

    /// <summary>
    /// The start answers the exception with 403.
    /// </summary>
    public void AssertAuthorized(Operation operation)
    {
        if (!IsAuthorized(operation))
            throw new UnauthorizedAccessException($"Operation {operation} is not authorized.");
    }
}

public interface IAuthorizationTokenAccessor
{
    AuthorizationToken Token { get; }
}

public interface IUserAccessor
{
    bool HasValue { get; }
    ServerUser User { get; }
}
