using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace Fenviria.Launcher;

/// <summary>
/// Moves an install from the old executable names (WolfTheHunt.exe,
/// FenviriaReverse.exe) to WolfHunter.exe. An old binary copies itself to the
/// new name and hands the work over to it; from WolfHunter.exe the old files
/// are deleted, shortcuts are retargeted and renamed, the settings folder is
/// moved and the Add/Remove programs entry gets the new name.
/// </summary>
public static class NomeLauncher
{
    public const string Atual = "WolfHunter.exe";
    public const string AntigoHunt = "WolfTheHunt.exe";
    public const string AntigoReverse = "FenviriaReverse.exe";
    public const string NomeVisivel = "WolfHunter";
    public const string NomeVisivelAntigo = "Wolf the Hunt";
    public static readonly string[] Antigos = new[] { AntigoHunt, AntigoReverse };

    /// <summary>
    /// Old display names, replaced by <see cref="NomeVisivel"/>.
    /// </summary>
    public static readonly string[] NomesVisiveisAntigos = new[]
    {
        NomeVisivelAntigo, // shortcuts, folders, the Add/Remove entry
        "wolfthehunt-reboot",
    };

    /// <summary>
    /// Cleanup running elsewhere; <see cref="RenomearAtalhos"/> waits for it
    /// (up to 30 seconds) before it touches any shortcut.
    /// </summary>
    public static Task Limpeza { get; set; } = Task.CompletedTask;

    /// <summary>
    /// This is a substring match ignoring case, so "Play Wolf the Hunt.lnk" counts as old.
    /// </summary>
    private static bool TemNomeAntigo(string nome) =>
        NomesVisiveisAntigos.Any(a => nome.IndexOf(a, StringComparison.OrdinalIgnoreCase) >= 0);

    /// <summary>
    /// Compares only the file name, so an old name in any folder counts as old. Null is not old.
    /// </summary>
    public static bool EhAntigo(string exe) =>
        exe != null && Antigos.Any(a => string.Equals(Path.GetFileName(exe), a, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// An old exe name in the list is ignored unless it is the one running.
    /// </summary>
    public static bool IgnorarNaLista(string caminhoNaLista, string selfPath) =>
        Antigos.Any(a => string.Equals(caminhoNaLista, a, StringComparison.OrdinalIgnoreCase)) &&
        !string.Equals(caminhoNaLista, Path.GetFileName(selfPath ?? ""), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Old binary side. The copy sits next to the old exe; the work is handed
    /// over with <see cref="PassarAVez"/> on the new path. Null: the copy failed.
    /// </summary>
    public static string PrepararNovo(string selfPath, Action<string> log = null)
    {
        // `GetFullPath` makes a relative `selfPath` resolve against the current folder before the
        // new name is placed beside it.
        var dir = Path.GetDirectoryName(Path.GetFullPath(selfPath));
        var novo = Path.Combine(dir, Atual);
        try
        {
            // An existing WolfHunter.exe is never overwritten. Its path is returned so the
            // handover still goes to it.
            if (!File.Exists(novo))
                File.Copy(selfPath, novo);
            return novo;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            log?.Invoke("rename: could not create " + Atual + ": " + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Starts WolfHunter.exe with the given arguments, in its own folder.
    /// Null: the new exe could not be started.
    /// </summary>
    public static Process PassarAVez(string novo, IEnumerable<string> args, Action<string> log = null)
    {
        try
        {
            var psi = new ProcessStartInfo(novo) { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(novo) };
            // `ArgumentList` quotes each argument on its own, so values with spaces pass through
            // unchanged.
            foreach (var a in args) psi.ArgumentList.Add(a);
            // Start returns right away; the caller decides whether to wait on the process.
            return Process.Start(psi);
        }
        catch (Exception ex)
        {
            log?.Invoke("rename: could not open " + Atual + ": " + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Moves the old settings folder to the new one: only settings.json is copied
    /// when the move fails, nothing happens when there is no old folder or the new
    /// one already exists.
    /// </summary>
    public static void MigrarConfig(string pastaAntiga, string pastaNova, Action<string> log = null)
    {
        try
        {
            // An existing new folder is never touched. Settings already there win over the old
            // ones.
            if (Directory.Exists(pastaNova) || !Directory.Exists(pastaAntiga)) return;
            Directory.Move(pastaAntiga, pastaNova);
            log?.Invoke("rename: settings moved to " + Path.GetFileName(pastaNova));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // The fallback leaves the old folder in place and copies only settings.json.
            try // e.g. a file of the old folder is open by another process
            {
                Directory.CreateDirectory(pastaNova);
                var antigo = Path.Combine(pastaAntiga, "settings.json");
                // With `false`, an existing settings.json in the new folder is kept.
                if (File.Exists(antigo)) File.Copy(antigo, Path.Combine(pastaNova, "settings.json"), false);
            }
            catch (Exception ex2) when (ex2 is IOException or UnauthorizedAccessException)
            {
                log?.Invoke("rename: settings: " + ex2.Message);
            }
        }
    }

    /// <summary>
    /// Desktop, Start Menu Programs and Internet Explorer\Quick Launch\User
    /// Pinned\TaskBar of the current user. WT_LAUNCHER_ATALHOS (a ';' list)
    /// replaces them.
    /// </summary>
    public static IEnumerable<string> PastasDeAtalhos()
    {
        var sobrescrita = Environment.GetEnvironmentVariable("WT_LAUNCHER_ATALHOS");
        if (!string.IsNullOrWhiteSpace(sobrescrita))
        {
            // Entries are trimmed and blank ones dropped. "a; ;b" yields "a" and "b", and the
            // default folders are then not used at all.
            foreach (var p in sobrescrita.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                yield return p;
            yield break;
        }
        yield return Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
        yield return Environment.GetFolderPath(Environment.SpecialFolder.Programs);
        yield return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "Microsoft", "Internet Explorer", "Quick Launch", "User Pinned", "TaskBar");
    }

    /// <summary>
    /// Retargets shortcuts that point at an old exe of this install to the running
    /// exe, gives shortcuts to the uninstaller the game icon (launcher\icon.ico,
    /// when present) and deletes the old exes and their ".old" copies.
    /// </summary>
    /// <param name="selfPath">Who is running (old or already new).</param>
    /// <param name="lerAlvo">Where a shortcut points (null: the shell, via WScript.Shell).</param>
    /// <param name="trocarAlvo">Same shortcut, new target (null: real .lnk rewrite).</param>
    /// <param name="pastas">Folders to walk (null: <see cref="PastasDeAtalhos"/>).</param>
    /// <param name="iconeLaranja">
    /// Puts the icon on the shortcut; true when it was changed (null: real .lnk rewrite).
    /// </param>
    /// <returns>How many shortcuts were retargeted.</returns>
    public static int LimparAntigo(
        string selfPath,
        Action<string> log = null,
        IEnumerable<string> pastas = null,
        Func<string, string> lerAlvo = null,
        Action<string, string> trocarAlvo = null,
        Func<string, string, bool> iconeLaranja = null)
    {
        // Only the new exe does this cleanup. From an old name it returns 0, so an old binary
        // never retargets shortcuts away from itself or tries to delete its own file.
        if (EhAntigo(selfPath)) return 0;
        var dir = Path.GetDirectoryName(Path.GetFullPath(selfPath));
        var exesAntigos = Antigos.Select(a => Path.Combine(dir, a)).ToList();
        var trocados = 0;
        object shell = null;
        // Both delegates share the one local `shell`. `Com` creates WScript.Shell on first use and
        // reuses it for every shortcut; it is released once, after the walk.
        lerAlvo ??= lnk => (string)Com(ref shell, lnk, null);
        trocarAlvo ??= (lnk, alvo) => Com(ref shell, lnk, alvo);
        var desinstalador = Path.Combine(dir, "unins000.exe");
        // A missing icon file leaves the uninstaller shortcuts alone.
        var ourIcon = Path.Combine(dir, "launcher", "icon.ico");
        iconeLaranja ??= (lnk, ico) => IconeCom(ref shell, lnk, ico);
        foreach (var pasta in pastas ?? PastasDeAtalhos())
        {
            if (string.IsNullOrEmpty(pasta) || !Directory.Exists(pasta)) continue;
            IEnumerable<string> lnks;
            try
            {
                // `ToList` runs the enumeration inside the try, so a failing folder is skipped as
                // a whole. Depth 2 reaches shortcuts two folder levels below the root.
                lnks = Directory.EnumerateFiles(pasta, "*.lnk", new EnumerationOptions
                {
                    RecurseSubdirectories = true,
                    MaxRecursionDepth = 2,
                    IgnoreInaccessible = true,
                }).ToList();
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                continue;
            }
            foreach (var lnk in lnks)
            {
                string alvo;
                try
                {
                    alvo = lerAlvo(lnk);
                    // The target is made a full path so it can be compared with `exesAntigos` and
                    // `desinstalador`, which are built from the full install folder. An empty
                    // target stays empty, matches neither, and is skipped.
                    if (!string.IsNullOrEmpty(alvo)) alvo = Path.GetFullPath(alvo);
                }
                catch (Exception) { continue; }
                if (alvo is null) continue;

                // A shortcut to the uninstaller gets the game icon.
                if (ourIcon is not null && File.Exists(ourIcon) &&
                    string.Equals(alvo, desinstalador, StringComparison.OrdinalIgnoreCase))
                {
                    try
                    {
                        if (iconeLaranja(lnk, ourIcon))
                            log?.Invoke("shortcut " + Path.GetFileName(lnk) + ": game icon");
                    }
                    catch (Exception ex) { log?.Invoke("shortcut " + Path.GetFileName(lnk) + ": icon: " + ex.Message); }
                    // An uninstaller shortcut never falls through to the retarget check, even when
                    // setting the icon fails.
                    continue;
                }
                if (!exesAntigos.Any(a => string.Equals(alvo, a, StringComparison.OrdinalIgnoreCase))) continue;
                try
                {
                    // The new target is `selfPath` exactly as given, not its full path.
                    trocarAlvo(lnk, selfPath);
                    trocados++;
                    log?.Invoke("rename: shortcut " + Path.GetFileName(lnk) + " now opens " + Atual);
                }
                catch (Exception ex)
                {
                    log?.Invoke("rename: shortcut " + Path.GetFileName(lnk) + ": " + ex.Message);
                }
            }
        }
        if (shell is not null && OperatingSystem.IsWindows())
            Marshal.FinalReleaseComObject(shell);
        // Leftovers of the set (and a ".old" if one was moved instead of deleted).
        var leftovers = exesAntigos.SelectMany(a => new[] { a, a + ".old" });
        // Each leftover gets up to 20 tries, 250 ms apart, so about 5 seconds per file while the
        // handing-over process exits. Files still locked after that are left in place without a
        // log line.
        foreach (var lixo in leftovers)
            for (var t = 0; t < 20 && File.Exists(lixo); t++)
            {
                try
                {
                    // Clearing the attributes first lets a read-only copy be deleted.
                    File.SetAttributes(lixo, FileAttributes.Normal);
                    File.Delete(lixo);
                    log?.Invoke("rename: deleted " + Path.GetFileName(lixo));
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    Thread.Sleep(250); // the old process may still hold the file
                }
            }
        return trocados;
    }

    /// <summary>
    /// WolfHunter.exe side: shortcuts to this exe or its uninstaller that carry an
    /// old display name are renamed, and so are the subfolders holding them
    /// (merged when the new folder already exists). Every step is free to fail.
    /// </summary>
    public static int RenomearAtalhos(
        string selfPath,
        Action<string> log = null,
        IEnumerable<string> pastas = null,
        Func<string, string> lerAlvo = null)
    {
        if (EhAntigo(selfPath)) return 0;
        // Waits at most 30 seconds and then carries on. A faulted or canceled `Limpeza` is
        // swallowed, so renaming still runs.
        try { Limpeza.Wait(TimeSpan.FromSeconds(30)); }
        catch (Exception) { }
        var dir = Path.GetDirectoryName(Path.GetFullPath(selfPath));
        var nossos = new[] { Path.GetFullPath(selfPath), Path.Combine(dir, "unins000.exe") };
        object shell = null;
        lerAlvo ??= lnk => (string)Com(ref shell, lnk, null);
        var renomeados = 0;
        // Only Desktop and Programs are walked by default. Pinned taskbar shortcuts keep their
        // names.
        foreach (var pasta in pastas ?? PastasDeAtalhos().Take(2)) // Desktop + Programs
        {
            if (string.IsNullOrEmpty(pasta) || !Directory.Exists(pasta)) continue;
            List<string> lnks;
            try
            {
                lnks = Directory.EnumerateFiles(pasta, "*.lnk", new EnumerationOptions
                {
                    RecurseSubdirectories = true,
                    MaxRecursionDepth = 2,
                    IgnoreInaccessible = true,
                }).ToList();
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                continue;
            }
            // Trimmed so it compares equal to `Path.GetDirectoryName`, which has no trailing
            // separator. Shortcuts lying directly in the root add no folder, so the root itself is
            // never renamed.
            var raiz = Path.GetFullPath(pasta).TrimEnd(Path.DirectorySeparatorChar);
            var subpastas = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var lnk in lnks)
            {
                string alvo;
                try
                {
                    alvo = lerAlvo(lnk);
                    if (!string.IsNullOrEmpty(alvo)) alvo = Path.GetFullPath(alvo);
                }
                catch (Exception) { continue; }
                // Ours: points at this exe or at its uninstaller.
                if (alvo is null || !nossos.Any(n => string.Equals(alvo, n, StringComparison.OrdinalIgnoreCase))) continue;
                var onde = Path.GetDirectoryName(lnk);
                // A subfolder is collected only when it holds one of our shortcuts, whatever that
                // shortcut is called. Folders of other programs are never renamed.
                if (!string.Equals(onde, raiz, StringComparison.OrdinalIgnoreCase)) subpastas.Add(onde);
                var nome = Path.GetFileName(lnk);
                if (!TemNomeAntigo(nome)) continue;
                var novo = Path.Combine(onde, TrocarNome(nome));
                try
                {
                    // The old shortcut is dropped rather than overwriting the existing one, and it
                    // still counts as renamed.
                    if (File.Exists(novo))
                    {
                        File.Delete(lnk); // someone put the new name there first
                        log?.Invoke($"rename: shortcut {nome} removed ({Path.GetFileName(novo)} exists)");
                    }
                    else
                    {
                        File.Move(lnk, novo);
                        log?.Invoke("rename: shortcut " + nome + " -> " + Path.GetFileName(novo));
                    }
                    renomeados++;
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    log?.Invoke("rename: shortcut " + nome + ": " + ex.Message);
                }
            }
            // Folders are handled after all shortcuts in this root, so the files they hold already
            // carry their new names.
            foreach (var sub in subpastas)
            {
                var nomePasta = Path.GetFileName(sub);
                if (!TemNomeAntigo(nomePasta)) continue;
                var destino = Path.Combine(Path.GetDirectoryName(sub), TrocarNome(nomePasta));
                try
                {
                    if (!Directory.Exists(destino))
                    {
                        Directory.Move(sub, destino);
                        renomeados++;
                        log?.Invoke("rename: folder " + nomePasta + " -> " + Path.GetFileName(destino));
                    }
                    else
                    {
                        // The merge moves only the folder's own files. A nested folder keeps the
                        // old folder non-empty, so it is then not deleted.
                        foreach (var f in Directory.GetFiles(sub))
                        {
                            var t = Path.Combine(destino, Path.GetFileName(f));
                            // When the name already exists in the destination, the destination
                            // copy wins and the old file is deleted.
                            if (File.Exists(t)) File.Delete(f); else File.Move(f, t);
                        }
                        if (!Directory.EnumerateFileSystemEntries(sub).Any()) Directory.Delete(sub);
                        renomeados++;
                        log?.Invoke("rename: folder " + nomePasta + " merged into " + Path.GetFileName(destino));
                    }
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    log?.Invoke("rename: folder " + nomePasta + ": " + ex.Message);
                }
            }
        }
        if (shell is not null && OperatingSystem.IsWindows())
            Marshal.FinalReleaseComObject(shell);
        return renomeados;
    }

    /// <summary>
    /// Names are replaced as literal text, case-insensitively, in list order. For example "Wolf the
    /// Hunt.lnk" becomes "WolfHunter.lnk", and "wolfthehunt-reboot" also becomes "WolfHunter".
    /// </summary>
    private static string TrocarNome(string s) =>
        NomesVisiveisAntigos.Aggregate(s, (r, a) => Regex.Replace(r, Regex.Escape(a), NomeVisivel, RegexOptions.IgnoreCase));

    /// <summary>
    /// Renames the DisplayName of the current user's uninstall entry whose
    /// InstallLocation is our folder and whose name holds an old display name.
    /// </summary>
    public static bool RenomearNoPainel(string selfPath, Action<string> log = null, string chave = null)
    {
        if (!OperatingSystem.IsWindows() || EhAntigo(selfPath)) return false;
        // Trimmed to match `InstallLocation` values, which are trimmed the same way. A value like
        // "C:\Games\Wolf\" therefore equals "C:\Games\Wolf".
        var dir = Path.GetDirectoryName(Path.GetFullPath(selfPath)).TrimEnd(Path.DirectorySeparatorChar);
        try
        {
            using var baseKey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(
                chave ?? @"Software\Microsoft\Windows\CurrentVersion\Uninstall", writable: true);
            if (baseKey is null) return false;
            foreach (var nome in baseKey.GetSubKeyNames())
            {
                using var key = baseKey.OpenSubKey(nome, writable: true);
                var pasta = (key?.GetValue("InstallLocation") as string)?.TrimEnd(Path.DirectorySeparatorChar);
                if (key is null || string.IsNullOrEmpty(pasta)) continue;
                try
                {
                    // An `InstallLocation` that `GetFullPath` rejects is skipped instead of ending
                    // the whole search.
                    if (!string.Equals(Path.GetFullPath(pasta), dir, StringComparison.OrdinalIgnoreCase)) continue;
                }
                catch (Exception) { continue; }
                var nomeVisivel = key.GetValue("DisplayName") as string ?? "";
                if (!TemNomeAntigo(nomeVisivel)) continue;
                key.SetValue("DisplayName", TrocarNome(nomeVisivel));
                // Stops at the first matching entry. Any other entries for the same folder keep
                // their names.
                log?.Invoke("rename: Add/Remove programs entry is now " + TrocarNome(nomeVisivel));
                return true;
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            log?.Invoke("rename: Add/Remove programs: " + ex.Message);
        }
        return false;
    }

    /// <summary>
    /// Sets the shortcut's IconLocation to <paramref name="ico"/> through
    /// WScript.Shell (late bound); false when it already uses that file.
    /// </summary>
    private static bool IconeCom(ref object shell, string lnk, string ico)
    {
        if (!OperatingSystem.IsWindows()) return false;
        // The shell is created once and reused through `ref` by every later call.
        shell ??= Activator.CreateInstance(
            Type.GetTypeFromProgID("WScript.Shell") ?? throw new InvalidOperationException("WScript.Shell"));
        dynamic atalho = ((dynamic)shell).CreateShortcut(lnk);
        try
        {
            string atual = atalho.IconLocation;
            // Only the file part counts, not the icon index.
            var path = (atual ?? "").Split(',')[0];
            if (string.Equals(path, ico, StringComparison.OrdinalIgnoreCase)) return false;
            // ",0" selects the first icon in the file.
            atalho.IconLocation = ico + ",0";
            atalho.Save();
            return true;
        }
        finally
        {
            // Each shortcut object is released even when reading or saving throws.
            Marshal.FinalReleaseComObject(atalho);
        }
    }

    /// <summary>
    /// Reads a shortcut's target through WScript.Shell (late bound) when
    /// <paramref name="novoAlvo"/> is null, otherwise points it at
    /// <paramref name="novoAlvo"/> and saves it.
    /// </summary>
    private static object Com(ref object shell, string lnk, string novoAlvo)
    {
        if (!OperatingSystem.IsWindows()) return null;
        shell ??= Activator.CreateInstance(
            Type.GetTypeFromProgID("WScript.Shell") ?? throw new InvalidOperationException("WScript.Shell"));
        dynamic atalho = ((dynamic)shell).CreateShortcut(lnk);
        try
        {
            // The read-only path never saves, so reading a target leaves the .lnk untouched.
            if (novoAlvo is null) return (string)atalho.TargetPath;
            atalho.TargetPath = novoAlvo;
            // The working folder follows the new target, so the game starts in its own folder.
            atalho.WorkingDirectory = Path.GetDirectoryName(novoAlvo);
            atalho.Save();
            return null;
        }
        finally
        {
            Marshal.FinalReleaseComObject(atalho);
        }
    }
}
