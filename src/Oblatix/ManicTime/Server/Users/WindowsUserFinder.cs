using System.DirectoryServices.AccountManagement;
using System.Security.Principal;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.Users;
#if NETFRAMEWORK
using Oblatix.ManicTime.Shared.Windows;
#endif

namespace Oblatix.ManicTime.Server.Users;

public class WindowsUserFinder : IWindowsUserFinder
{
	[System.Runtime.Versioning.SupportedOSPlatform("windows")]
	public WindowsUser? Find(string username)
	{
		string domainUsername = username.Contains('\\') || username.Contains('@')
			? username
			: Shared.Windows.SharedWindowsHelper.GetMachineNetBiosDomain() + "\\" + username;
			
		var ntAccount = new NTAccount(domainUsername);
		try
		{
			return FindByIdentityReference(ntAccount.Translate(typeof(SecurityIdentifier)));
		}
		catch (SystemException)
		{
			return null;
		}
	}

	[System.Runtime.Versioning.SupportedOSPlatform("windows")]
	public WindowsUser? FindBySecurityId(string securityIdentifier)
	{
		return FindByIdentityReference(new SecurityIdentifier(securityIdentifier));
	}

	[System.Runtime.Versioning.SupportedOSPlatform("windows")]
	public Task<UserDetails?> GetUserDetailsAsync(string securityIdentifier, CancellationToken cancellationToken)
	{
		return Task.Run(() =>
		{
			try
			{
				ContextType[] contextTypes = [ContextType.Machine, ContextType.Domain];
				foreach (ContextType contextType in contextTypes)
				{
					cancellationToken.ThrowIfCancellationRequested();

					UserDetails? userDetails = GetUserDetails(securityIdentifier, contextType);
					cancellationToken.ThrowIfCancellationRequested();

					if (userDetails?.Name != null)
					{
						return userDetails;
					}
				}
			}
			catch (Exception ex)
			{
				ApplicationLog.WriteError(ex);
			}
			
			return null;
		}, cancellationToken);
	}

	[System.Runtime.Versioning.SupportedOSPlatform("windows")]
	private UserDetails? GetUserDetails(string securityIdentifier, ContextType contextType)
	{
		try
		{
			using var context = new PrincipalContext(contextType);
			using var userPrincipal = UserPrincipal.FindByIdentity(context, securityIdentifier);
			
			if (userPrincipal != null)
			{
				return new UserDetails(userPrincipal.DisplayName ?? userPrincipal.Name, userPrincipal.EmailAddress);
			}
		}
		catch (Exception ex)
		{
			ApplicationLog.WriteError(ex);
		}

		return null;
	}

	[System.Runtime.Versioning.SupportedOSPlatform("windows")]
	private WindowsUser? FindByIdentityReference(IdentityReference identityReference)
	{
		try
		{
			IdentityReference ntAccountIdentityReference = identityReference.Translate(typeof(NTAccount));
			return new WindowsUser(identityReference.ToString(), ntAccountIdentityReference.Value, GetUserDetailsAsync);
		}
		catch (IdentityNotMappedException)
		{
			return null;
		}
	}
}
