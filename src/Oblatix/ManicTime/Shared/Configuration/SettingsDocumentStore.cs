using System.Text.Json.Nodes;
using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Shared.Configuration;

/// <summary>
/// Keeps one JSON document per settings scope in a folder; a missing file is an empty document.
/// </summary>
public class SettingsDocumentStore
{
    private readonly string _directory;
    private readonly object _lock = new();

    public SettingsDocumentStore(string directory)
    {
        _directory = directory;
    }

    public JsonObject Read(SettingsScope scope)
    {
        var path = Path.Combine(_directory, scope.FileName);
        lock (_lock)
        {
            return File.Exists(path) ? JsonNode.Parse(File.ReadAllText(path))!.AsObject() : new JsonObject();
        }
    }

    public void Write(SettingsScope scope, JsonObject values)
    {
        lock (_lock)
        {
            Directory.CreateDirectory(_directory);
            File.WriteAllText(Path.Combine(_directory, scope.FileName), values.ToJsonString());
        }
    }
}
