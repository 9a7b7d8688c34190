namespace Oblatix.ManicTime.Shared.AppSettings;

/// <summary>
/// One settings document: the Global scope, or a scope of one kind for one id, such as a user's.
/// </summary>
public record SettingsScope(string Type, string Id)
{
    public string FileName => string.IsNullOrEmpty(Id) ? Type + ".json" : $"{Type}-{Id}.json";
}

public static class SettingsScopes
{
    public static readonly SettingsScope[] Global = [new SettingsScope("Global", "")];

    public static SettingsScope[] User(int userId) => [new SettingsScope("User", userId.ToString())];
}
