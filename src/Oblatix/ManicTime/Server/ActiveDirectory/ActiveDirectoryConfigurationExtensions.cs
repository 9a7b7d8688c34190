/*
 * Registers the Windows Active Directory implementation as one shared IActiveDirectoryApi
 * instance, but only on Windows; on other systems nothing is registered for it.
 */
namespace Oblatix.ManicTime.Server.ActiveDirectory;

using System.Runtime.Versioning;
using Autofac;

public static class ActiveDirectoryConfigurationExtensions
{
    public static ContainerBuilder RegisterActiveDirectory(this ContainerBuilder builder)
    {
        if (OperatingSystem.IsWindows())
        {
            builder.RegisterType<WindowsActiveDirectoryApi>().As<IActiveDirectoryApi>().SingleInstance();
        }

        return builder;
    }
}
