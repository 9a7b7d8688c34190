/*
 * An interface with no members, and a Windows-only class that implements it.
 */
using System.Runtime.Versioning;

namespace Oblatix.ManicTime.Server.ActiveDirectory;

public interface IActiveDirectoryApi
{
}

[SupportedOSPlatform("windows")]
public class WindowsActiveDirectoryApi : IActiveDirectoryApi
{
}
