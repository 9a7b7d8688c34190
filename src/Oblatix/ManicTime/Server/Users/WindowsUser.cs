using System.DirectoryServices.AccountManagement;
using System.Security.Principal;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.Users;
using Oblatix.ManicTime.Server.Common.Security;
#if NETFRAMEWORK
using Oblatix.ManicTime.Shared.Windows;
#endif

namespace Oblatix.ManicTime.Server.Users;

[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public class WindowsUser : IUserSource
{
	private readonly Func<string, CancellationToken, Task<UserDetails>>? _getUserDetailsBySidAsync;
	public string UserType => "Windows";
	public string UserKey { get; }
	public string Username { get; }
	public string? FullName { get; init; }

	public WindowsUser(string securityId, string username, Func<string, CancellationToken, Task<UserDetails>>? getUserDetailsBySidAsync = null)
	{
		UserKey = securityId;
		Username = username;
		_getUserDetailsBySidAsync = getUserDetailsBySidAsync;
	}

	public static WindowsUser Create(WindowsIdentity windowsIdentity, Func<string, CancellationToken, Task<UserDetails>>? getUserDetailsBySidAsync = null)
	{
		if (windowsIdentity == null)
		{
			throw new ArgumentNullException(nameof(windowsIdentity));
		}

		if (windowsIdentity.User == null)
		{
			throw new ArgumentException(@"Cannot create anonymous windows user.", nameof(windowsIdentity));
		}

		return new WindowsUser(windowsIdentity.User.ToString(), windowsIdentity.Name, getUserDetailsBySidAsync);
	}

	public async Task<UserDetails?> GetUserDetailsAsync(TimeSpan timeout, CancellationToken cancellationToken)
	{
		if (_getUserDetailsBySidAsync == null)
		{
			return null;
		}

		using var cancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
		cancellationTokenSource.CancelAfter(timeout);
		return await _getUserDetailsBySidAsync(UserKey, cancellationTokenSource.Token);
	}
}
