using System.Diagnostics;
using System.IO;

namespace Fenviria.Launcher;

/// <summary>The inbound firewall rule of the game client, through Windows' netsh.</summary>
public static class RegraFirewall
{
    public const string Nome = NomeLauncher.NomeVisivel;

    /// <summary>The elevated run (--regra-firewall): adds the rule and returns netsh's exit code.</summary>
    public static int CriarElevado(Action<string> log)
    {
        string exe = Path.Combine(Paths.ClientDir, LauncherConfig.Load().ClientExe);
        var (codigo, saida) = Netsh($"advfirewall firewall add rule name=\"{Nome}\" dir=in action=allow program=\"{exe}\" enable=yes");
        log($"firewall: netsh exit {codigo}: {saida}");
        return codigo;
    }

    /// <summary>Whether the rule is there (netsh show rule).</summary>
    public static bool Existe() => Netsh($"advfirewall firewall show rule name=\"{Nome}\"").Codigo == 0;

    /// <summary>Runs this exe with --regra-firewall, elevated, and waits for it; a refusal is logged.</summary>
    public static bool Pedir()
    {
        try
        {
            using var p = Process.Start(new ProcessStartInfo(Environment.ProcessPath!, "--regra-firewall")
                { UseShellExecute = true, Verb = "runas", WorkingDirectory = Paths.ClientDir })!;
            p.WaitForExit();
            Log.Write($"firewall: elevated run exit {p.ExitCode}");
            return p.ExitCode == 0;
        }
        catch (Exception ex)
        {
            Log.Warn("firewall: elevated run refused or failed: " + ex.Message);
            return false;
        }
    }

    private static (int Codigo, string Saida) Netsh(string argumentos)
    {
        try
        {
            var psi = new ProcessStartInfo("netsh", argumentos)
            {
                UseShellExecute = false, CreateNoWindow = true,
                RedirectStandardOutput = true, RedirectStandardError = true,
            };
            using var p = Process.Start(psi)!;
            var erro = p.StandardError.ReadToEndAsync();
            string saida = p.StandardOutput.ReadToEnd() + erro.Result;
            p.WaitForExit();
            return (p.ExitCode, saida.Trim());
        }
        catch (Exception ex) { return (-1, "netsh did not start: " + ex.Message); }
    }
}
