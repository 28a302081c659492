using System.IO;

namespace Fenviria.Launcher;

/// <summary>Where the launcher keeps things. The client folder is the launcher's own folder.</summary>
public static class Paths
{
    public static string ClientDir { get; } = Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory);

    public static string UserDir { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), NomeLauncher.NomeVisivel);

    /// <summary>The settings folder under the old name, moved by NomeLauncher.MigrarConfig.</summary>
    public static string OldUserDir { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "wolfthehunt-reboot");

    public static string SettingsFile => Path.Combine(UserDir, "settings.json");

    /// <summary>The player's copy of config.xfs (ConfigPadrao).</summary>
    public static string PlayerConfig => Path.Combine(UserDir, ConfigPadrao.Arquivo);

    /// <summary>The graphics preset marker (PresetGrafico).</summary>
    public static string PresetMarker => Path.Combine(UserDir, "preset.json");

    // In the client folder, not in UserDir: the log is written before MigrarConfig moves the old folder.
    public static string LogFile => Path.Combine(ClientDir, "launcher", "launcher.log");
}
