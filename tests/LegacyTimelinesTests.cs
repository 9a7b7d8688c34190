/*
 * Unit tests for the legacy timeline conversion helpers. LegacyEntityValueFactory turns folder,
 * group, group list and activity resources into value dictionaries, mapping referenced ids through
 * change maps. LegacyEntityTextDataHelper writes and reads the XML text data. The tests also cover
 * the timeline schema filter chosen from an ActiveTimeSource and the overtime end date from
 * CalculateOvertimeHelper. Each test builds its input directly and calls a static helper, without
 * starting a server.
 */
using System.Dynamic;
using Oblatix.ManicTime.Server.LegacyTimelines;
using Oblatix.ManicTime.Server.Reporting.ReportQueries;
using Oblatix.ManicTime.Server.Resources;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Timelines.ChangeLogs;
using Oblatix.ManicTime.Shared.Timelines.ChangeLogs.Schema;
using Xunit;

namespace Server.Tests;

public class LegacyTimelinesTests
{
    private static readonly DateTimeOffset Start = new(2024, 1, 10, 9, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// Each id a maps to a Change built from "e-a", so a mapped reference is easy to spot in the
    /// results: "f" becomes "e-f".
    /// </summary>
    private static Dictionary<string, Change> Changes(params string[] ids) =>
        ids.ToDictionary(a => a, a => new Change("e-" + a));

    [Fact]
    public void Folder_LeavesNullValuesOut()
    {
        var values = LegacyEntityValueFactory.CreateFolder(new FolderResource { DisplayName = "Work", DisplayKey = "w" });

        // Only name and key appear, because fields the folder leaves null are not written.
        Assert.Equal(new Dictionary<string, object> { ["name"] = "Work", ["key"] = "w" }, values);
    }

    [Theory]
    [InlineData("<TagGroupTextData><Notes>n</Notes></TagGroupTextData>", "Display")]
    [InlineData("<TagGroupTextData><Notes>n</Notes><Name>Text</Name></TagGroupTextData>", "Text")]
    public void Group_TextDataBecomesValues_NameFromTextDataFirst_FolderMapped(string textData, string name)
    {
        // With Name in the text data, it wins over DisplayName. Without it, DisplayName is used.
        var group = new GroupResource { DisplayName = "Display", TextData = textData, FolderId = "f", SkipColor = false };

        var values = LegacyEntityValueFactory.CreateGroup(group, Changes("f"));

        Assert.Equal("n", values["notes"]);
        Assert.Equal(name, values["name"]);
        Assert.Equal("e-f", values["folderId"]);
        Assert.Equal(false, values["skipColor"]);
        // The group sets no color, so no color key is expected, while SkipColor false is kept as a
        // value.
        Assert.False(values.ContainsKey("color"));
    }

    [Fact]
    public void GroupList_MapsGroupIdsThroughChanges()
    {
        var values = LegacyEntityValueFactory.CreateGroupList(new GroupListResource { GroupIds = ["a", "b"] }, Changes("a", "b"));

        Assert.Equal(new[] { "e-a", "e-b" }, values["groupIds"]);
        Assert.False(values.ContainsKey("color"));
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void Activity_BecomesValues(bool setName)
    {
        var activity = new ActivityResource
        {
            DisplayName = "Display", StartTime = Start, EndTime = Start.AddHours(1), GroupId = "g", IsActive = true,
            TextData = "<TagActivityTextData><Name>Text</Name><RelatedActivityId>7</RelatedActivityId></TagActivityTextData>",
        };

        // The trailing ! is there because CreateActivity can return null, as the next test shows.
        var values = LegacyEntityValueFactory.CreateActivity(activity, setName, Changes("g"), Changes())!;

        // With setName true the name comes from DisplayName; with false it comes from the Name
        // element of the text data.
        Assert.Equal(setName ? "Display" : "Text", values["name"]);
        // The text 7 in RelatedActivityId is read back as the number 7.
        Assert.Equal(7, values["relatedActivityId"]);
        Assert.Equal("e-g", values["groupId"]);
        Assert.Equal(true, values["isActive"]);
        Assert.Equal(new ActivityTimeInterval(Start, Start.AddHours(1)), values["timeInterval"]);
        Assert.False(values.ContainsKey("groupListId"));
    }

    [Theory]
    [InlineData(null, 1)]
    [InlineData(0, null)]
    [InlineData(1, 0)]
    public void Activity_WithoutValidInterval_GivesNull(int? startHour, int? endHour)
    {
        // The three cases are a missing start, a missing end, and a start after the end: start
        // hour 1 gives 10:00, which is after the end hour 0 at 09:00.
        var activity = new ActivityResource { StartTime = Start.AddHours(startHour ?? 0), EndTime = Start.AddHours(endHour ?? 0) };
        if (startHour == null) activity.StartTime = null;
        if (endHour == null) activity.EndTime = null;

        Assert.Null(LegacyEntityValueFactory.CreateActivity(activity, true, Changes(), Changes()));
    }

    [Theory]
    [InlineData("Application", "Activity", "ApplicationActivityTextData")]
    [InlineData("Document", "Activity", "DocumentActivityTextData")]
    [InlineData("ComputerUsage", "Activity", "ComputerUsageActivityTextData")]
    [InlineData("Tag", "Group", "TagGroupTextData")]
    public void TextData_RoundTripsThroughEachSchema(string schema, string entityTypeName, string rootName)
    {
        // Each schema name picks its change log schema's type name, and any other name falls to
        // the Tag schema.
        var schemaName = (schema switch
        {
            "Application" => ChangeLogSchemas.Application, "Document" => ChangeLogSchemas.Document,
            "ComputerUsage" => ChangeLogSchemas.ComputerUsage, _ => ChangeLogSchemas.Tag,
        }).Type.Name;
        var other = new ExpandoObject();
        other.TryAdd("billable", "yes");

        // The expected XML has a root named for schema and entity type, then the other values
        // first, then RelatedActivityId, then Notes. Names are in upper camel case, so billable
        // becomes Billable.
        var textData = LegacyEntityTextDataHelper.GetTextDataFromActivity(schemaName, entityTypeName, 7, "n", other);

        Assert.Equal($"<{rootName}><Billable>yes</Billable><RelatedActivityId>7</RelatedActivityId><Notes>n</Notes></{rootName}>", textData);
        // Reading back gives lower camel names, and RelatedActivityId becomes the number 7 again.
        Assert.Equal(new Dictionary<string, object?> { ["billable"] = "yes", ["relatedActivityId"] = 7, ["notes"] = "n" },
            LegacyEntityTextDataHelper.GetValuesFromTextData(textData).ToDictionary());
    }

    [Fact]
    public void ValuesFromTextData_DropBom_SkipEmptyAndOvernight_KeepNonNumericRelatedIdAsText()
    {
        // The leading byte order mark is dropped before parsing. The empty Notes element and
        // IsOvernightActivity leave no entry.
        var values = LegacyEntityTextDataHelper.GetValuesFromTextData(
            "\ufeff<A><Notes/><IsOvernightActivity>true</IsOvernightActivity><RelatedActivityId>x</RelatedActivityId></A>");

        Assert.Equal(new Dictionary<string, object?> { ["relatedActivityId"] = "x" }, values.ToDictionary());
    }

    [Theory]
    [InlineData(true, "n")]
    [InlineData(false, null)]
    public void TextData_UnknownSchemaOrNothingToStore_GivesNull(bool unknownSchema, string? notes)
    {
        // An unknown schema gives null even with notes. The known schema gives null when there is
        // no related id, no notes and no other value.
        var schemaName = unknownSchema ? "Unknown" : ChangeLogSchemas.Tag.Type.Name;
        Assert.Null(LegacyEntityTextDataHelper.GetTextDataFromActivity(schemaName, "Activity", null, notes, new ExpandoObject()));
    }

    [Theory]
    [InlineData(ActiveTimeSource.ComputerUsage, false, true, false)]
    [InlineData(ActiveTimeSource.Tag, false, false, true)]
    [InlineData(ActiveTimeSource.ComputerUsageAndTags, false, true, true)]
    [InlineData(ActiveTimeSource.Tag, true, true, true)]
    public void TimelineSchemaFilter(ActiveTimeSource source, bool forUntaggedTime, bool computerUsage, bool tag)
    {
        // Tag alone keeps only tag timelines, unless forUntaggedTime adds computer usage. The
        // application schema is not included in any of these cases.
        var filter = source.GetTimelineSchemaFilter(forUntaggedTime);

        Assert.Equal(computerUsage, filter(ChangeLogSchemas.ComputerUsage.Type.Name));
        Assert.Equal(tag, filter(ChangeLogSchemas.Tag.Type.Name));
        Assert.False(filter(ChangeLogSchemas.Application.Type.Name));
    }

    [Theory]
    [InlineData(10, 9, false)]
    [InlineData(1, 1, true)]
    [InlineData(40, 31, false)]
    public void ToDateRangeForOvertime(int todayDay, int toDay, bool useUntilTime)
    {
        // The period is 31 days from first. todayDay counts from 1, so today is first plus
        // todayDay minus one.
        var first = new DateOnly(2024, 1, 1);

        // Today on day 10 gives day 9 with no until time. Today on day 1 gives day 1 with until
        // time. Today on day 40, past the period, gives its last day, 31, with no until time.
        var result = CalculateOvertimeHelper.CalculateToDateRangeForOvertime(first, first.AddDays(30), first.AddDays(todayDay - 1));

        Assert.Equal((first.AddDays(toDay - 1), useUntilTime), result);
    }
}
