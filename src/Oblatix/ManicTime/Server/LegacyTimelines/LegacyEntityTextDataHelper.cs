/*
 * Converts between legacy XML text data and key/value pairs. Reading parses each child of the XML
 * root into a camel-case key. It skips empty elements and IsOvernightActivity, and turns a numeric
 * RelatedActivityId into an int. Writing goes the other way. Pairs from an ExpandoObject, plus an
 * optional related activity id and notes, become Pascal-case child elements. Their root is named
 * from the schema's prefix, the entity type name and "TextData".
 */
using System.Xml.Linq;
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.Timelines.ChangeLogs.Schema;

namespace Oblatix.ManicTime.Server.LegacyTimelines;

public static class LegacyEntityTextDataHelper
{
    public static IEnumerable<KeyValuePair<string, object?>> GetValuesFromTextData(string? textData)
    {
        // Remove byte order mark (BOM) if present
        if (!string.IsNullOrEmpty(textData) && textData[0] == '\ufeff')
        {
            textData = textData[1..];
        }

        // Null or empty text yields no pairs. Because this is an iterator, malformed XML makes
        // XDocument.Parse throw only when enumeration starts, not at the call.
        var root = string.IsNullOrEmpty(textData) ? null : XDocument.Parse(textData).Root!;
        if (root == null)
            yield break;

        foreach (var element in root.Elements())
        {
            // Only self-closing elements such as <Notes/> count as empty; <Notes></Notes> still
            // yields an empty string value.
            if (element.IsEmpty || element.Name.LocalName == "IsOvernightActivity")
                continue;

            object? value;
            // A RelatedActivityId that does not parse as an int is kept as its string.
            if (element.Name.LocalName == "RelatedActivityId" && int.TryParse(element.Value, out var relatedActivityId))
                value = relatedActivityId;
            else
                value = element.Value;

            yield return new KeyValuePair<string, object?>(element.Name.LocalName.ToCamelCase(), value);
        }
    }

    public static string? GetTextDataFromActivity(string schemaName, string entityTypeName,
        int? relatedActivityId, string? activityNotes, System.Dynamic.ExpandoObject? other) =>
        GetTextData(schemaName, entityTypeName, relatedActivityId, activityNotes, other);

    public static string? GetTextDataFromGroup(string schemaName, string entityTypeName,
        System.Dynamic.ExpandoObject? other) =>
        GetTextData(schemaName, entityTypeName, null, null, other);

    private static string? GetTextData(string schemaName, string entityTypeName,
        int? relatedActivityId, string? activityNotes, System.Dynamic.ExpandoObject? other)
    {
        // Returns null when there is nothing to write, before the schema is even checked.
        if ((other == null || !other.Any()) &&
            !relatedActivityId.HasValue && activityNotes is null)
        {
            return null;
        }

        // Unsupported schemas return null here, so the throw in GetTextDataRootName is not reached
        // through this path.
        if (!TextDataRootPrefixBySchemaName.ContainsKey(schemaName))
        {
            // Not a supported schema
            return null;
        }

        IEnumerable<KeyValuePair<string, object?>> all = other ?? Enumerable.Empty<KeyValuePair<string, object?>>();
        if (relatedActivityId.HasValue)
            all = all.Append(new KeyValuePair<string, object?>("RelatedActivityId",
                relatedActivityId.Value));
        if (activityNotes != null)
            all = all.Append(new KeyValuePair<string, object?>("Notes", activityNotes));

        // Keys are Pascal-cased here, matching the element names that GetValuesFromTextData
        // camel-cases on reading.
        var elements = all
            .Select(kv => new XElement(kv.Key.ToPascalCase(), kv.Value))
            .ToArray();

        if (!elements.Any())
        {
            return null;
        }

        return new XElement(GetTextDataRootName(schemaName, entityTypeName), elements)
            .ToString(SaveOptions.DisableFormatting);
    }

    private static readonly Dictionary<string, string> TextDataRootPrefixBySchemaName = new()
    {
        [ChangeLogSchemas.Application.Type.Name] = "Application",
        [ChangeLogSchemas.Document.Type.Name] = "Document",
        [ChangeLogSchemas.ComputerUsage.Type.Name] = "ComputerUsage",
        [ChangeLogSchemas.Tag.Type.Name] = "Tag",
    };

    private static XName GetTextDataRootName(string schemaName, string entityTypeName)
    {
        if (TextDataRootPrefixBySchemaName.GetValueOrDefault(schemaName) is not { } prefix)
            throw new InvalidOperationException($"Unknown text data schema name: {schemaName}");

        // Example: prefix "Tag" with entity type "Group" gives the root name TagGroupTextData.
        return prefix + entityTypeName + "TextData";
    }
}
