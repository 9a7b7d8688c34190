using Oblatix.ManicTime.Server.Common;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Security;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Shared.Teams;

/// <summary>
/// A team member may hold operations over the other members of the team.
/// </summary>
public record TeamMember(int UserId, Operation[] Operations);

public record Team(int TeamId, string Name, TeamMember[] Members)
{
    public Team RemoveMember(int userId) => this with { Members = Members.Where(m => m.UserId != userId).ToArray() };
}

/// <summary>
/// Teams, kept in teams.json in the data folder.
/// </summary>
public class TeamDatabase
{
    private readonly JsonFileStore<Team> _store;

    public TeamDatabase(GlobalAppSettings globalAppSettings)
    {
        _store = new JsonFileStore<Team>(globalAppSettings, "teams.json");
    }

    public Task<Team[]> GetAllAsync(CancellationToken cancellationToken) => _store.GetAllAsync();

    public Task<Team> SaveAsync(Team team, CancellationToken cancellationToken)
    {
        return _store.SaveAsync(
            teams => team.TeamId == 0 ? team with { TeamId = teams.Select(t => t.TeamId).DefaultIfEmpty().Max() + 1 } : team,
            (a, b) => a.TeamId == b.TeamId);
    }
}

public class TeamMembersChecker(TeamDatabase teamDatabase, IUserAccessor userAccessor)
{
    /// <summary>
    /// The other members of the teams in which the current user holds the operation.
    /// </summary>
    public async Task<TeamMember[]> GetOtherTeamMembersCurrentUserIsAuthorizedAsync(Operation operation, CancellationToken cancellationToken)
    {
        var userId = userAccessor.User.UserId;
        return (await teamDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false))
            .Where(t => t.Members.Any(m => m.UserId == userId && m.Operations.Contains(operation)))
            .SelectMany(t => t.Members)
            .Where(m => m.UserId != userId)
            .DistinctBy(m => m.UserId)
            .ToArray();
    }
}
