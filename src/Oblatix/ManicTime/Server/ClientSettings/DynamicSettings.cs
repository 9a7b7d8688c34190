using System.Text.Json;
using System.Text.Json.Nodes;

namespace Oblatix.ManicTime.Server.ClientSettings;

/// <summary>
/// A JSON settings text whose root keys can be replaced one at a time.
/// </summary>
public class DynamicSettings
{
    private readonly JsonObject _values;

    public DynamicSettings(string? json)
    {
        _values = string.IsNullOrEmpty(json) ? new JsonObject() : JsonNode.Parse(json)!.AsObject();
    }

    public DynamicSettings Update(string key, object? value)
    {
        _values[key] = JsonSerializer.SerializeToNode(value, value?.GetType() ?? typeof(object));
        return this;
    }

    public string Serialize() => _values.ToJsonString();
}
