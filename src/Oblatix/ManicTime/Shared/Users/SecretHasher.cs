using System.Security.Cryptography;
using System.Text;
using Microsoft.AspNetCore.DataProtection;

namespace Oblatix.ManicTime.Shared.Users;

/// <summary>
/// Hash protects a secret with the data-protection key ring so that Decrypt gives it back;
/// ToSha512 is one-way. The start sets Protector.
/// </summary>
public static class SecretHasher
{
    public static IDataProtector? Protector { get; set; }

    public static string Hash(string secret) => Protector!.Protect(secret);

    public static string Decrypt(string protectedSecret) => Protector!.Unprotect(protectedSecret);

    public static string ToSha512(string secret) => Convert.ToHexString(SHA512.HashData(Encoding.UTF8.GetBytes(secret)));
}
