/*
 * Builds EntityValues for folders, groups, group lists and activities from legacy resources.
 * Folder, group and group list ids are translated to entity ids through the supplied Change
 * dictionaries. Those entities must therefore be mapped before the groups, group lists and
 * activities that refer to them. An id missing from its dictionary throws KeyNotFoundException.
 * Groups and activities also carry the pairs read from their XML text data.
 */
using Oblatix.ManicTime.Server.Resources;
using Oblatix.ManicTime.Shared.Timelines.ChangeLogs;
using Oblatix.ManicTime.Shared.Timelines.ChangeLogs.Schema;

namespace Oblatix.ManicTime.Server.LegacyTimelines;

public static class LegacyEntityValueFactory
{
    public static EntityValues CreateFolder(FolderResource folder)
    {
        return EntityValues.CreateNonNullValues(
            new KeyValuePair<string, object?>("name", folder.DisplayName),
            new KeyValuePair<string, object?>("color", folder.Color),
            new KeyValuePair<string, object?>("key", folder.DisplayKey));
    }

    public static EntityValues CreateGroup(GroupResource group, Dictionary<string, Change> folders)
    {
        var other = LegacyEntityTextDataHelper.GetValuesFromTextData(group.TextData).ToArray();

        // DisplayName is added as name only when the text data gave no non-null name, so a name in
        // the text data takes precedence.
        if (other.All(a => a.Key != "name" || a.Value == null))
        {
            other = other.Append(new KeyValuePair<string, object?>("name", group.DisplayName)).ToArray();
        }

        return EntityValues.CreateNonNullValues(
            other.Append(new KeyValuePair<string, object?>("color", group.Color))
                .Append(new KeyValuePair<string, object?>("skipColor", group.SkipColor))
                .Append(new KeyValuePair<string, object?>("icon16", group.Icon16))
                .Append(new KeyValuePair<string, object?>("icon32", group.Icon32))
                .Append(new KeyValuePair<string, object?>("folderId",
                    (group.FolderId != null ? folders[group.FolderId].EntityId : null)))
                .Append(new KeyValuePair<string, object?>("key", group.DisplayKey)).ToArray());
    }

    public static EntityValues CreateGroupList(GroupListResource groupList, Dictionary<string, Change> groups)
    {
        // Every id in GroupIds must be present in groups, or the lookup throws.
        return EntityValues.CreateNonNullValues(
            new KeyValuePair<string, object?>("color", groupList.Color),
            new KeyValuePair<string, object?>("groupIds",
                groupList.GroupIds.Select(a => groups[a].EntityId).ToArray()));
    }

    public static EntityValues? CreateActivity(ActivityResource activity, bool setName,
        Dictionary<string, Change> groups, Dictionary<string, Change> groupLists)
    {
        // An activity whose start and end do not form a valid interval is not converted; callers
        // must handle the null result.
        var timeInterval = ActivityTimeInterval.CreateValidOrNull(activity.StartTime, activity.EndTime);
        if (timeInterval == null)
        {
            return null;
        }

        return EntityValues.CreateNonNullValues(
            LegacyEntityTextDataHelper.GetValuesFromTextData(activity.TextData)
                .Append(new KeyValuePair<string, object?>("name", setName ? activity.DisplayName : null))
                .Append(new KeyValuePair<string, object?>("groupId",
                    (activity.GroupId != null ? groups[activity.GroupId].EntityId : null)))
                .Append(new KeyValuePair<string, object?>("groupListId",
                    (activity.GroupListId != null ? groupLists[activity.GroupListId].EntityId : null)))
                .Append(new KeyValuePair<string, object?>("isActive", activity.IsActive))
                .Append(timeInterval.CreateFieldValue())
                .ToArray());
    }
}
