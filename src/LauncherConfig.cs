using System.IO;
using System.Text.Json;

namespace Fenviria.Launcher;

/// <summary>launcher.json beside the exe: the servers and the game client.</summary>
public sealed class LauncherConfig
{
    public const string Arquivo = "launcher.json";

    public string ServerHost { get; set; } = "localhost";
    public string? ApiUrl { get; set; }
    public string? UpdateUrl { get; set; }
    public bool AutoUpdate { get; set; } = true;
    public int GatewayPort { get; set; } = 5081;
    public int ChannelPort { get; set; } = 5082;

    /// <summary>The game client's executable in the client folder.</summary>
    public string ClientExe { get; set; } = "wolf.exe";

    /// <summary>Null when AutoUpdate is off or no URL is set; UpdateUrl wins over ApiUrl.</summary>
    public string? EffectiveUpdateUrl =>
        !AutoUpdate ? null
        : !string.IsNullOrWhiteSpace(UpdateUrl) ? UpdateUrl
        : !string.IsNullOrWhiteSpace(ApiUrl) ? ApiUrl
        : null;

    /// <summary>Never throws: a missing or malformed file gives the defaults.</summary>
    public static LauncherConfig Load()
    {
        string arquivo = Path.Combine(Paths.ClientDir, Arquivo);
        try
        {
            if (File.Exists(arquivo))
                return JsonSerializer.Deserialize<LauncherConfig>(File.ReadAllText(arquivo),
                           new JsonSerializerOptions { PropertyNameCaseInsensitive = true })
                       ?? new LauncherConfig();
        }
        catch (Exception ex) { Log.Warn($"{Arquivo} not readable: {ex.Message}"); }
        return new LauncherConfig();
    }
}
