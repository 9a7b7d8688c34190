/*
 * Positional record types describing an Active Directory domain, a group with its member users,
 * and a user.
 */
namespace Oblatix.ManicTime.Server.ActiveDirectory;

public record ActiveDirectoryDomain(
    string Name);

public record ActiveDirectoryGroup(
    string Sid,
    string Name,
    IReadOnlyList<ActiveDirectoryUser> Users);

public record ActiveDirectoryUser(
    string Sid,
    string Name,
    string Username);
