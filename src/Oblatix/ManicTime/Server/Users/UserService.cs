/*
 * Holds the collaborators a user service needs and wires them up at construction. Most
 * dependencies arrive as constructor arguments and are stored in read-only fields unchanged. The
 * license status provider is the exception: it is pulled from the service provider instead of
 * being passed in directly. Besides these, the instance carries a constant edit flag and one keyed
 * async lock.
 */
namespace Oblatix.ManicTime.Server.Users;

using System;
using Oblatix.ManicTime.Server.LeaveOfAbsence;
using Oblatix.ManicTime.Server.LeaveOfAbsence.AllowedLeaves;
using Oblatix.ManicTime.Server.Notifications;
using Oblatix.ManicTime.Server.Plugins.TagCombinationsStore;
using Oblatix.ManicTime.Server.Screenshots;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Security.ServerRoles;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.AsyncHelpers;
using Oblatix.ManicTime.Shared.Multitenancy;
using Oblatix.ManicTime.Shared.ProductivityAndCategories.Settings;
using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Users;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

public partial class UserService : IUserService
{
    private readonly IUserDatabase _userDatabase;
    private readonly ServerRoleDatabase _serverRoleDatabase;
    private readonly TeamDatabase _teamDatabase;
    private readonly LeaveService _leaveService;
    private readonly LeaveTypeDatabase _leaveTypeDatabase;
    private readonly IWindowsUserFinder _windowsUserFinder;
    private readonly ITimelineService _timelineService;
    private readonly PasswordHasher _passwordHasher;
    private readonly ScreenshotsDiagnosticsService _screenshotsDiagnosticsService;
    private readonly GlobalAppSettings _globalAppSettings;
    private readonly ILogger<UserService> _logger;
    private readonly TokenGenerator _tokenGenerator;
    private readonly IUserContextScopeFactory _userContextScopeFactory;
    private readonly IMultitenancySettings _multitenancySettings;
    private readonly NotificationService _notificationService;
    private readonly TagCombinationListDatabase _tagCombinationListDatabase;
    private readonly AnnualLeaveDatabase _annualLeaveDatabase;
    private readonly AssignmentUpdaterFactory _assignmentUpdaterFactory;
    /// <summary>
    /// Current time is read through this injected provider rather than the system clock, so
    /// supplying a different provider changes what "now" means for this service.
    /// </summary>
    private readonly TimeProvider _timeProvider;
    private readonly LicenseStatusProvider _licenseReader;

    /// <summary>
    /// Fixed at true for this implementation, so any caller checking it will always see user
    /// editing as allowed.
    /// </summary>
    public bool CanEditUsers => true;

    /// <summary>
    /// Created once per service instance, so every call on the same instance shares this lock and
    /// its per-key state.
    /// </summary>
    private readonly AsyncLockWithKey _getOrCreateUserLock = new AsyncLockWithKey(true);

    /// <summary>
    /// Every parameter except the service provider is stored as given, with no null checks. The
    /// service provider is used only once, to resolve the license provider below, and is not kept
    /// afterwards.
    /// </summary>
    public UserService(
        IUserDatabase userDatabase,
        ServerRoleDatabase serverRoleDatabase,
        TeamDatabase teamDatabase,
        LeaveService leaveService,
        LeaveTypeDatabase leaveTypeDatabase,
        IWindowsUserFinder windowsUserFinder,
        ITimelineService timelineService,
        PasswordHasher passwordHasher,
        ScreenshotsDiagnosticsService screenshotsDiagnosticsService,
        GlobalAppSettings globalAppSettings,
        ILogger<UserService> logger,
        TokenGenerator tokenGenerator,
        IUserContextScopeFactory userContextScopeFactory,
        IMultitenancySettings multitenancySettings,
        NotificationService notificationService,
        IServiceProvider serviceProvider,
        TagCombinationListDatabase tagCombinationListDatabase,
        AnnualLeaveDatabase annualLeaveDatabase,
        AssignmentUpdaterFactory assignmentUpdaterFactory,
        TimeProvider timeProvider)
    {
        _userDatabase = userDatabase;
        _serverRoleDatabase = serverRoleDatabase;
        _teamDatabase = teamDatabase;
        _leaveService = leaveService;
        _leaveTypeDatabase = leaveTypeDatabase;
        _windowsUserFinder = windowsUserFinder;
        _timelineService = timelineService;
        _passwordHasher = passwordHasher;
        _screenshotsDiagnosticsService = screenshotsDiagnosticsService;
        _globalAppSettings = globalAppSettings;
        _logger = logger;
        _tokenGenerator = tokenGenerator;
        _userContextScopeFactory = userContextScopeFactory;
        _multitenancySettings = multitenancySettings;
        _notificationService = notificationService;
        _tagCombinationListDatabase = tagCombinationListDatabase;
        _annualLeaveDatabase = annualLeaveDatabase;
        _assignmentUpdaterFactory = assignmentUpdaterFactory;
        _timeProvider = timeProvider;
        // GetRequiredService throws InvalidOperationException if LicenseStatusProvider is not
        // registered, so construction fails in that case. The instance is resolved once here and
        // reused for the life of this service.
        _licenseReader = serviceProvider.GetRequiredService<LicenseStatusProvider>();
    }
}
