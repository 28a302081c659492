using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace Fenviria.Launcher;

/// <summary>
/// Uma instância por pasta do launcher.  Só isso: a trava e o "mostrar o que já
/// está aberto".
/// </summary>
public static class InstanciaUnica
{
    private static Mutex? _trava;

    [DllImport("user32.dll")] private static extern bool ShowWindow(nint hWnd, int nCmdShow);
    [DllImport("user32.dll")] private static extern bool SetForegroundWindow(nint hWnd);

    /// <summary>Espera padrão de <see cref="TentarPegar"/> — 8 s.</summary>
    public static readonly TimeSpan EsperaPadrao = TimeSpan.FromSeconds(8);

    /// <summary>O nome do mutex a partir do caminho da pasta.  Determinístico:
    /// a mesma pasta dá sempre o mesmo nome.</summary>
    public static string NomeDaTrava(string pasta)
    {
        // Full path, no trailing separator, upper case: "c:\\Jogo\\" and "C:\\JOGO" give the same
        // name and thus the same lock.
        string canon = Path.GetFullPath(pasta).TrimEnd('\\', '/').ToUpperInvariant();
        // Maiúscula e minúscula do mesmo caminho não podem virar duas trancas.
        string hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(canon)))[..16];
        // "Local\\": no namespace da sessão, e NÃO "Global\\" — exige o privilégio
        // SeCreateGlobalPrivilege, que o usuário comum não tem.
        return @"Local\WolfTheHunt-Launcher-" + hash;
    }

    /// <summary>Tenta a trava da pasta.  True = é a ÚNICA instância.  Uma trava
    /// abandonada por queda da instância anterior também passa a ser nossa.</summary>
    /// <param name="espera">Quanto esperar outra instância soltar a trava.</param>
    public static bool TentarPegar(string pasta, TimeSpan espera)
    {
        // initiallyOwned false: ownership comes only from WaitOne, so a timeout leaves nothing
        // held.
        var mt = new Mutex(false, NomeDaTrava(pasta));
        try { if (!mt.WaitOne(espera)) { mt.Dispose(); return false; } }
        catch (AbandonedMutexException) { /* a anterior caiu: a trava é nossa */ }
        // Kept in a static so the mutex is not collected and stays owned for the process lifetime.
        _trava = mt;
        return true;
    }

    /// <summary>Solta a trava (o processo morrendo já a soltaria; isto é educado).</summary>
    public static void Soltar()
    {
        if (_trava == null) return;
        // ApplicationException is thrown when the calling thread does not own the mutex; Soltar
        // must run on the thread that called TentarPegar.
        try { _trava.ReleaseMutex(); } catch (ApplicationException) { }
        _trava.Dispose();
        _trava = null;
    }

    /// <summary>Traz para a frente a janela do launcher já aberto a partir do
    /// mesmo executável.  Compara pelo CAMINHO do executável, nunca só pelo nome.</summary>
    public static bool MostrarOJaAberto(string? esteExe, Action<string> log)
    {
        if (esteExe == null) return false;
        try
        {
            // O próprio processo não conta.
            int eu = Environment.ProcessId;
            // Matching by process name only narrows the search; the full-path check below decides.
            foreach (Process p in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(esteExe)))
            {
                using (p)
                {
                    if (p.Id == eu) continue;
                    string? caminho;
                    // MainModule can throw for processes of another user or elevation level; those
                    // are skipped.
                    try { caminho = p.MainModule?.FileName; }
                    catch { continue; } // sem acesso ao módulo: ignora
                    if (!string.Equals(caminho, esteExe, StringComparison.OrdinalIgnoreCase))
                        continue;
                    var h = p.MainWindowHandle;
                    if (h == IntPtr.Zero) continue; // ainda sem janela principal
                    // 9 restores a minimized window before it is brought to the front.
                    ShowWindow(h, 9); // SW_RESTORE
                    SetForegroundWindow(h);
                    log($"single instance: showed the window of process {p.Id}");
                    return true;
                }
            }
        }
        catch (Exception ex)
        {
            log("single instance: could not show the open launcher: " + ex.Message);
        }
        return false;
    }
}
