using Autofac;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Security.ServerRoles;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Authentication.ManicTime;

/// <summary>
/// Sign-in with local accounts: the user store, password and token handling, server roles and
/// the user context.
/// </summary>
public class ManicTimeAuthenticationModule : Module
{
    protected override void Load(ContainerBuilder builder)
    {
        builder.RegisterType<UserContextAccessor>().AsSelf().AsImplementedInterfaces().SingleInstance();
        builder.RegisterType<UserDatabase>().As<IUserDatabase>().SingleInstance();
        builder.RegisterType<ServerRoleDatabase>().SingleInstance();
        builder.RegisterType<PasswordHasher>().SingleInstance();
        builder.RegisterType<TokenGenerator>().SingleInstance();
    }
}
