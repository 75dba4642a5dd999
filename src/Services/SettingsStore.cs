using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RalleVik.Services;

/// <summary>Один кластер: имя вкладки, адрес master'а и токен админа.</summary>
public sealed class ClusterConfig
{
    public string Name { get; set; } = "";
    public string MasterAddr { get; set; } = "";

    [JsonIgnore]
    public string AdminToken { get; set; } = "";

    /// <summary>
    /// The stored form of AdminToken: DPAPI-protected (current user) and base64 on Windows, the
    /// token itself elsewhere.
    /// </summary>
    [JsonPropertyName("Token")]
    public string StoredToken
    {
        get => OperatingSystem.IsWindows() && AdminToken.Length > 0
            ? Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(AdminToken), null, DataProtectionScope.CurrentUser))
            : AdminToken;
        set => AdminToken = OperatingSystem.IsWindows() && value.Length > 0
            ? Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(value), null, DataProtectionScope.CurrentUser))
            : value;
    }
}

/// <summary>Список кластеров и выбранная вкладка в settings.json папки данных приложения пользователя.</summary>
public sealed class SettingsStore
{
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    public List<ClusterConfig> Clusters { get; set; } = new();
    public int ActiveIndex { get; set; }

    public static string FilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.DoNotVerify), "RalleVik", "settings.json");

    /// <summary>A missing file gives an empty store; the caller seeds it.</summary>
    public static SettingsStore Load()
    {
        var path = FilePath;
        if (!File.Exists(path)) return new SettingsStore();
        return JsonSerializer.Deserialize<SettingsStore>(File.ReadAllText(path), Json) ?? new SettingsStore();
    }

    public void Save()
    {
        var path = FilePath;
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, JsonSerializer.Serialize(this, Json));
    }
}
