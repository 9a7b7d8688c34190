// Stand-in for the Windows account directory on machines that have none: it finds accounts in
// windows-directory.json in the data folder, a list of { SecurityId, AccountName, DisplayName,
// Email }.
using System.Text.Json;
using Oblatix.ManicTime.Server.Users;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Users;
using Oblatix.ManicTime.Shared.Windows;

namespace Oblatix.ManicTime.Shared.Desktop;

public class DirectoryFileWindowsUserFinder(GlobalAppSettings globalAppSettings) : IWindowsUserFinder
{
    private record Account(string SecurityId, string AccountName, string? DisplayName, string? Email);

    public WindowsUser? Find(string username)
    {
        var accountName = username.Contains('\\') || username.Contains('@')
            ? username
            : SharedWindowsHelper.GetMachineNetBiosDomain() + "\\" + username;
        return ToWindowsUser(ReadAccounts().FirstOrDefault(a => a.AccountName.Equals(accountName, StringComparison.OrdinalIgnoreCase)));
    }

    public WindowsUser? FindBySecurityId(string securityIdentifier)
    {
        return ToWindowsUser(ReadAccounts().FirstOrDefault(a => a.SecurityId == securityIdentifier));
    }

    private WindowsUser? ToWindowsUser(Account? account)
    {
        return account == null
            ? null
            : new WindowsUser(account.SecurityId, account.AccountName,
                (_, _) => Task.FromResult(new UserDetails(account.DisplayName, account.Email))) { FullName = account.DisplayName };
    }

    private Account[] ReadAccounts()
    {
        var path = Path.Combine(globalAppSettings.DataDirectory, "windows-directory.json");
        return File.Exists(path) ? JsonSerializer.Deserialize<Account[]>(File.ReadAllText(path)) ?? [] : [];
    }
}
