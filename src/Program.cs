/*
 * Builds and starts the ASP.NET Core server with Autofac as its container. Register adds the
 * modules and services to Autofac, while the service collection gets data protection with its own
 * key repository, controllers with Newtonsoft JSON, Application Insights and the UI request
 * authentication scheme. After Build, the static logger and secret protector are set, Application
 * Insights is configured and, on an empty user store, a first administrator is created. Only then
 * does the request pipeline run: a handler that turns UnauthorizedAccessException into 403, UI
 * request authentication, authentication, authorization, and then the mapped controllers and UI
 * requests.
 */
using Autofac;
using Autofac.Extensions.DependencyInjection;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.DataProtection.KeyManagement;
using Microsoft.Extensions.Options;
using Oblatix.ManicTime.Server.ActiveDirectory;
using Oblatix.ManicTime.Server.AppInsights;
using Oblatix.ManicTime.Server.Authentication.ManicTime;
using Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.MyTimelines;
using Oblatix.ManicTime.Server.Database;
using Oblatix.ManicTime.Server.LeaveOfAbsence;
using Oblatix.ManicTime.Server.LeaveOfAbsence.AllowedLeaves;
using Oblatix.ManicTime.Server.Notifications;
using Oblatix.ManicTime.Server.Plugins.TagCombinationsStore;
using Oblatix.ManicTime.Server.Screenshots;
using Oblatix.ManicTime.Server.Security.ServerRoles;
using Oblatix.ManicTime.Server.Ui;
using Oblatix.ManicTime.Server.Users;
using Oblatix.ManicTime.Server.Users.Filtering;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Desktop;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.Multitenancy;
using Oblatix.ManicTime.Shared.ProductivityAndCategories.Settings;
using Oblatix.ManicTime.Shared.ServerTagging;
using Oblatix.ManicTime.Shared.Tagging;
using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Timelines.Locking;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server;

/// <summary>
/// Starts the server: one web application on Autofac with the data folder that DataDir names.
/// </summary>
public class Program
{
    public static void Main(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Host.UseServiceProviderFactory(new AutofacServiceProviderFactory());
        // Register runs on the Autofac ContainerBuilder when the host is built, so its
        // registrations sit alongside those added to builder.Services.
        builder.Host.ConfigureContainer<ContainerBuilder>(Register);

        builder.Services.AddDataProtection();
        // Keys are kept by a FileSystemXmlRepository built from the global settings snapshot, not
        // in the default key location. The SecretHasher protector made after Build depends on
        // these keys.
        builder.Services.AddSingleton<IConfigureOptions<KeyManagementOptions>>(services => new ConfigureOptions<KeyManagementOptions>(options =>
            options.XmlRepository = new FileSystemXmlRepository(services.GetRequiredService<IGlobalAppSettingsSnapshot>(), services.GetRequiredService<ILoggerFactory>())));
        builder.Services.AddControllers().AddNewtonsoftJson();
        // Sampling is the one that ConfigureAppInsights sets up, so the adaptive one stays off.
        builder.Services.AddApplicationInsightsTelemetry(options => options.EnableAdaptiveSampling = false);
        builder.Services.Configure<AppInsightsSamplingSettings>(builder.Configuration.GetSection("AppInsightsSampling"));
        builder.Services.AddAuthentication(UiRequestAuthenticationHandler.SchemeName)
            .AddScheme<AuthenticationSchemeOptions, UiRequestAuthenticationHandler>(UiRequestAuthenticationHandler.SchemeName, null);
        builder.Services.AddAuthorization();
        // Set as a static before Build, from the ConnectionStrings:Database entry. It is null when
        // that entry is missing.
        QueryFactoryProvider.ConnectionString = builder.Configuration.GetConnectionString("Database");

        var app = builder.Build();
        // These statics are set right after Build, so they are in place before the first
        // administrator is created and before any request is served.
        ApplicationLog.Logger = app.Services.GetRequiredService<ILoggerFactory>().CreateLogger("Application");
        SecretHasher.Protector = app.Services.GetRequiredService<IDataProtectionProvider>().CreateProtector("SecretHasher");
        app.ConfigureAppInsights();
        // Startup waits here. An exception from the creation is rethrown out of Main, and the
        // server then never starts serving.
        CreateFirstAdministratorAsync(app).GetAwaiter().GetResult();

        // An operation that the user's roles do not grant answers 403.
        app.Use(async (context, next) =>
        {
            // Added first, so it wraps every later middleware, including authentication and the
            // controllers.
            try
            {
                await next(context);
            }
            catch (UnauthorizedAccessException) when (!context.Response.HasStarted)
            {
                // The status is set only while nothing has been sent. Once the response has
                // started, the filter lets the exception pass on.
                context.Response.StatusCode = StatusCodes.Status403Forbidden;
            }
        });
        app.UseUiRequestsAuthentication();
        app.UseAuthentication();
        app.UseAuthorization();
        app.MapControllers();
        app.MapUiRequests();
        app.Run();
    }

    /// <summary>
    /// Each type given SingleInstance gets one instance for the container's lifetime.
    /// </summary>
    private static void Register(ContainerBuilder builder)
    {
        builder.RegisterModule<LicensingModule>();
        builder.RegisterModule<SettingsModule>();
        builder.RegisterModule<MyTimelinesModule>();
        builder.RegisterModule<ManicTimeAuthenticationModule>();
        builder.RegisterActiveDirectory();

        builder.RegisterType<GlobalAppSettings>().SingleInstance();
        // Registered without SingleInstance, so each resolution takes a fresh snapshot from the
        // single GlobalAppSettings.
        builder.Register(c => c.Resolve<GlobalAppSettings>().GetSnapshot()).As<IGlobalAppSettingsSnapshot>();
        builder.RegisterType<MultitenancySettings>().As<IMultitenancySettings>().SingleInstance();
        builder.RegisterInstance(TimeProvider.System);
        // Also registered as itself, because CreateFirstAdministratorAsync resolves the concrete
        // UserService.
        builder.RegisterType<UserService>().AsSelf().As<IUserService>().SingleInstance();
        builder.RegisterType<TimelineService>().AsSelf().As<ITimelineService>().SingleInstance();
        builder.RegisterTypes(typeof(TeamDatabase), typeof(TeamMembersChecker), typeof(VisibleUsersChecker), typeof(LeaveService),
            typeof(LeaveTypeDatabase), typeof(AnnualLeaveDatabase), typeof(NotificationService), typeof(TagCombinationListDatabase),
            typeof(AssignmentUpdaterFactory), typeof(ScreenshotsDiagnosticsService), typeof(ServerTagTimelineService),
            typeof(TagImportService), typeof(TimelineLockService)).SingleInstance();
        // Off Windows, accounts come from DirectoryFileWindowsUserFinder, which reads
        // windows-directory.json in the data folder.
        if (OperatingSystem.IsWindows())
            builder.RegisterType<WindowsUserFinder>().As<IWindowsUserFinder>().SingleInstance();
        else
            builder.RegisterType<DirectoryFileWindowsUserFinder>().As<IWindowsUserFinder>().SingleInstance();
    }

    /// <summary>
    /// On a user store that holds nobody, the local account that Admin:Username and Admin:Password
    /// name is created, unlocked and made a member of the administrators role.
    /// </summary>
    private static async Task CreateFirstAdministratorAsync(WebApplication app)
    {
        var username = app.Configuration["Admin:Username"];
        var password = app.Configuration["Admin:Password"];
        // Users marked deleted count too, so a store holding only deleted users gets no new
        // administrator.
        var users = await app.Services.GetRequiredService<IUserDatabase>()
            .GetAsync(UserDatabaseQuery.All with { IncludeMarkedAsDeleted = true }, CancellationToken.None);
        // A missing or empty Admin:Username or Admin:Password also skips creation, with nothing
        // logged.
        if (string.IsNullOrEmpty(username) || string.IsNullOrEmpty(password) || users.Length > 0)
            return;

        var userService = app.Services.GetRequiredService<UserService>();
        var tokenGenerator = app.Services.GetRequiredService<Security.TokenGenerator>();
        // The account is created with this lock secret, and the unlock call below must pass the
        // same one. The token and cookie secret are fresh values.
        var lockSecret = tokenGenerator.Generate();
        var user = await userService.CreateUserAsync(userService.CreateUserSource(username, username, lockSecret: lockSecret), CancellationToken.None);
        await userService.UnlockUserAsync(userService.CreateUserSource(username, password: password, token: tokenGenerator.Generate(),
            cookieSecret: tokenGenerator.Generate(), lockSecret: lockSecret), CancellationToken.None);

        var serverRoleDatabase = app.Services.GetRequiredService<ServerRoleDatabase>();
        // First throws when no role has the administrators id, and startup then fails.
        var administrators = (await serverRoleDatabase.GetAllAsync(CancellationToken.None)).First(r => r.Id == ServerRoleDatabase.AdministratorsRoleId);
        // The role is saved with its existing members plus the id that CreateUserAsync returned.
        await serverRoleDatabase.SaveAsync(administrators with { Users = [.. administrators.Users, user.UserId] }, CancellationToken.None);
    }
}
