/*
 * Clears stale password resets: every user is loaded, those whose reset is more than a day old are
 * picked out, and each is saved back after RemoveResetPassword, using the injected time provider
 * as the clock.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using Oblatix.ManicTime.Server.LeaveOfAbsence.AllowedLeaves;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Desktop;
using Oblatix.ManicTime.Shared.ProductivityAndCategories.Settings;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.TimeProviders;
using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users
{
    public partial class UserService : IUserService
    {
        public async Task RemoveAllExpiredPasswordResetsAsync(
            CancellationToken cancellationToken)
        {
            using var _ = Profiler.Task("UserService.RemoveAllExpiredPasswordResetsAsync");
            var users = await _userDatabase.GetAsync(UserDatabaseQuery.All, cancellationToken).ConfigureAwait(false);
            // A user needs both a secret and a reset date. The age must exceed a full day, so
            // exactly 24 hours is kept, while 30 hours (1.25 days) is removed.
            var expiredUsers = users.Where(user => user.PasswordResetSecret != null
                && user.PasswordResetDate.HasValue
                && _timeProvider.GetUtcDateTimeNow(DateTimeKind.Utc).Subtract(user.PasswordResetDate.Value).TotalDays > 1);
            // Saves run one at a time, so a cancellation or failure partway leaves earlier users
            // already saved.
            foreach (var user in expiredUsers)
                await _userDatabase.SaveAsync(user.RemoveResetPassword(), cancellationToken).ConfigureAwait(false);
        }
    }
}
