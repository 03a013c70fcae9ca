namespace ShowerManager3.Services
{
    using global::System.Text.Json.Serialization;

    [JsonSourceGenerationOptions(WriteIndented = true)]
    [JsonSerializable(typeof(global::ShowerManager3.Services.UserSettings))]
    [JsonSerializable(typeof(global::ShowerManager3.Services.SharedAppSettings))]
    [JsonSerializable(typeof(global::ShowerManager3.Services.ProfileScheduleSettings))]
    [JsonSerializable(typeof(global::ShowerManager3.Services.ProfileSettingsStore))]
    internal sealed partial class AppSettingsJsonContext : JsonSerializerContext
    {
    }
}
