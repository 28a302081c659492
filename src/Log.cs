using System.IO;

namespace Fenviria.Launcher;

/// <summary>The launcher's log (Paths.LogFile): one timestamped line per call, from any thread; never throws.</summary>
public static class Log
{
    private static readonly object Trava = new();

    public static void Write(string texto) => Linha("INFO", texto);

    public static void Warn(string texto) => Linha("WARN", texto);

    public static void Error(string texto) => Linha("ERROR", texto);

    private static void Linha(string nivel, string texto)
    {
        try
        {
            // The lock keeps appends from several threads from interleaving or clashing on the
            // file.
            lock (Trava)
            {
                // The folder is created on every call, so lines still land if it is deleted while
                // the launcher runs.
                Directory.CreateDirectory(Path.GetDirectoryName(Paths.LogFile)!);
                File.AppendAllText(Paths.LogFile, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] [{nivel}] {texto}{Environment.NewLine}");
            }
        }
        catch (Exception) { /* the log never takes the launcher down */ }
    }
}
