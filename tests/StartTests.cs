/*
 * Runs the launcher's start-up helpers against temporary folders made by Pasta. Covered are the
 * environment log line built from version.txt, launcher/integrity.json and file hashes, the
 * removal of an earlier executable's .old copy, the per-folder single-instance lock, translated
 * messages, saved user settings, and the choice of update URL. The firewall tests run the netsh
 * script from the stubs folder with PATH changed for the length of one action and restored in a
 * finally block.
 */
using System.Text.Json;
using System.Security.Cryptography;
using System.Text;

namespace Fenviria.Launcher.Tests;

public class StartTests
{
    [Fact]
    public void NormalStart_OpeningLineAndOldSelfRemoved()
    {
        using var p = new Pasta();
        p.Escrever("version.txt", "1.2.3\r\n");
        var dll = p.Escrever("steam_api.dll", "dll");
        var xfs = p.Escrever("wolf.xfs", "xfs");
        var info = new FileInfo(xfs);
        // The Size and Mtime entries copy the real file's length and UTC write ticks. Because they
        // match, the log line shows the listed Sha256 cut to 12 characters and lower-cased
        // (abcdef012345) rather than a hash of the file.
        p.Escrever(Path.Combine("launcher", "integrity.json"),
            $"{{\"WOLF.XFS\":{{\"Size\":{info.Length},\"Mtime\":{info.LastWriteTimeUtc.Ticks},\"Sha256\":\"ABCDEF0123456789ABCDEF\"}}}}");
        // steam_api.dll is reported as the first 12 hex characters of its SHA-256, in lower case.
        string sha = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("dll")))[..12].ToLowerInvariant();

        string linha = Ambiente.LinhaLog("192.168.0.10", p.Dir, Ambiente.VersaoLocal(p.Dir), "1.0.0");

        // A 192.168.x.x server counts as ENV=LOCAL, and only its first octet is shown, as 192.x.
        Assert.Equal($"ENV=LOCAL folder={p.Dir} version=1.2.3 launcher=1.0.0 server=192.x wolf.xfs=abcdef012345 steam_api.dll={sha}", linha);
        // Appending one byte changes the size, so the integrity entry no longer matches and
        // wolf.xfs shows as not-checked. Deleting the DLL makes it show as missing. A null version
        // prints "-" and a null launcher version prints nothing.
        File.AppendAllText(xfs, "!");
        File.Delete(dll);
        Assert.EndsWith("version=- launcher= server=pla... wolf.xfs=not-checked steam_api.dll=missing",
            Ambiente.LinhaLog("play.example.com", p.Dir, null, null));
        // A public address gives ENV=ONLINE.
        Assert.StartsWith("ENV=ONLINE", Ambiente.LinhaLog("8.8.8.8", p.Dir, null, null));

        var self = p.Escrever(NomeLauncher.Atual, "novo");
        p.Escrever(NomeLauncher.Atual + ".old", "velho");
        // CleanupOldSelf deletes the file named after the given path with ".old" appended.
        ClientUpdater.CleanupOldSelf(self);
        Assert.False(File.Exists(self + ".old"));
    }

    [Fact]
    public void SecondStart_LockHeldByAnotherThreadAndCanonicalName()
    {
        using var p = new Pasta();
        // The lock name is the same with a trailing slash or in lower case, so one folder always
        // maps to one lock. Different folders get different names.
        Assert.Equal(InstanciaUnica.NomeDaTrava(p.Dir), InstanciaUnica.NomeDaTrava(p.Dir + "/"));
        Assert.Equal(InstanciaUnica.NomeDaTrava(p.Dir), InstanciaUnica.NomeDaTrava(p.Dir.ToLowerInvariant()));
        Assert.StartsWith(@"Local\", InstanciaUnica.NomeDaTrava(p.Dir));
        Assert.NotEqual(InstanciaUnica.NomeDaTrava(p.Dir), InstanciaUnica.NomeDaTrava(p["outra"]));

        using var pegou = new ManualResetEventSlim();
        using var soltar = new ManualResetEventSlim();
        // The first thread takes the lock and holds it until soltar is set. This lets the test try
        // a second acquisition from another thread while the lock is held.
        var primeira = new Thread(() =>
        {
            Assert.True(InstanciaUnica.TentarPegar(p.Dir, TimeSpan.Zero));
            pegou.Set();
            soltar.Wait();
            InstanciaUnica.Soltar();
        });
        primeira.Start();
        pegou.Wait();
        bool segunda = true;
        // Even with a 200 ms wait, the second attempt fails while the first thread still holds the
        // lock.
        var t = new Thread(() => segunda = InstanciaUnica.TentarPegar(p.Dir, TimeSpan.FromMilliseconds(200)));
        t.Start();
        t.Join();
        Assert.False(segunda);

        soltar.Set();
        primeira.Join();
        // Once the lock is released, the default wait succeeds. The thread then releases the lock
        // so later tests can take it.
        t = new Thread(() => { segunda = InstanciaUnica.TentarPegar(p.Dir, InstanciaUnica.EsperaPadrao); InstanciaUnica.Soltar(); });
        t.Start();
        t.Join();
        Assert.True(segunda);
    }

    [Fact]
    public void AlreadyOpenMessage_InTheUsersLanguage()
    {
        Idioma.Definir("es");
        Assert.Equal("El launcher ya está abierto en esta carpeta.", Idioma.T("already.open"));
        Idioma.Definir("en");
        Assert.Equal("The launcher is already open in this folder.", Idioma.T("already.open"));
        // An unknown key is returned unchanged.
        Assert.Equal("sem.chave", Idioma.T("sem.chave"));
        // An unsupported code leaves Atual set to one of the codes in Codigos.
        Idioma.Definir("xx");
        Assert.Contains(Idioma.Atual, Idioma.Codigos);
        Idioma.Definir("pt");
        Assert.Equal("O launcher já está aberto nesta pasta.", Idioma.T("already.open"));
    }

    [Fact]
    public void Language_ChosenAndKeptInSettingsWithoutThePassword()
    {
        Assert.Equal(Path.Combine(Paths.UserDir, "settings.json"), Paths.SettingsFile);
        var s = UserSettings.Load();
        s.Username = "ana";
        s.RememberPassword = false;
        s.Password = "";
        s.Language = "es";
        s.Save();

        var lido = UserSettings.Load();

        // With RememberPassword off, the loaded settings show an empty Password and a null
        // PasswordProtected.
        Assert.Equal(("ana", false, null, "", "es"), (lido.Username, lido.RememberPassword, lido.PasswordProtected, lido.Password, lido.Language));
        Idioma.Definir(lido.Language);
        Assert.Equal("Jugar", Idioma.T("play"));
        // The file written by Save has no Password property at all.
        Assert.False(JsonDocument.Parse(File.ReadAllText(Paths.SettingsFile)).RootElement.TryGetProperty("Password", out _));
        // A settings file that cannot be parsed loads as defaults, with an empty Username.
        File.WriteAllText(Paths.SettingsFile, "{ruim");
        Assert.Equal("", UserSettings.Load().Username);
    }

    [Fact]
    public void EffectiveUpdateUrl_UpdateUrlThenApiUrlUnlessAutoUpdateIsOff()
    {
        // A non-blank UpdateUrl is used first. A whitespace UpdateUrl falls back to ApiUrl. With
        // neither set, or with AutoUpdate off, the result is null.
        Assert.Equal("https://u", new LauncherConfig { UpdateUrl = "https://u", ApiUrl = "https://a" }.EffectiveUpdateUrl);
        Assert.Equal("https://a", new LauncherConfig { UpdateUrl = " ", ApiUrl = "https://a" }.EffectiveUpdateUrl);
        Assert.Null(new LauncherConfig().EffectiveUpdateUrl);
        Assert.Null(new LauncherConfig { AutoUpdate = false, UpdateUrl = "https://u" }.EffectiveUpdateUrl);
        // the shipped launcher.json points at this machine
        Assert.Equal("http://localhost:5080", LauncherConfig.Load().EffectiveUpdateUrl);
    }
}

/// <summary>The firewall rule through stubs/netsh, the stand-in for Windows' netsh.</summary>
[Collection("PATH")] // changes PATH, so never beside RenameTests' process
public class FirewallTests
{
    /// <summary>
    /// Walks up from the test output directory until it finds a folder that contains stubs/netsh.
    /// </summary>
    internal static string Stubs()
    {
        var d = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(d.FullName, "stubs", "netsh"))) d = d.Parent!;
        return Path.Combine(d.FullName, "stubs");
    }

    /// <summary>
    /// NETSH_STUB_RULES points at a file in a temporary folder, and the netsh script records its
    /// rules there. PATH has the stubs folder placed first, or is replaced by the given path.
    /// </summary>
    internal static void ComNetsh(Action acao, string? path = null)
    {
        string antes = Environment.GetEnvironmentVariable("PATH")!;
        using var p = new Pasta();
        Environment.SetEnvironmentVariable("NETSH_STUB_RULES", p["regras"]);
        Environment.SetEnvironmentVariable("PATH", path ?? Stubs() + Path.PathSeparator + antes);
        try { acao(); }
        finally { Environment.SetEnvironmentVariable("PATH", antes); }
    }

    [Fact]
    public void RegraFirewall_ElevatedRunCreatesTheRuleForTheClient() => ComNetsh(() =>
    {
        var log = new List<string>();
        Assert.False(RegraFirewall.Existe());

        // CriarElevado returns netsh's exit code and writes exactly one log line.
        Assert.Equal(0, RegraFirewall.CriarElevado(log.Add));

        Assert.True(RegraFirewall.Existe());
        Assert.Contains("netsh exit 0", Assert.Single(log));
        // The recorded rule is the rule name, a tab, then the full path of wolf.exe in the client
        // folder.
        Assert.Contains($"{RegraFirewall.Nome}\t{Path.Combine(Paths.ClientDir, "wolf.exe")}",
            File.ReadAllText(Environment.GetEnvironmentVariable("NETSH_STUB_RULES")!));
    });

    [Fact]
    public void RegraFirewall_NetshThatCannotStartIsANonZeroCode() => ComNetsh(() =>
    {
        var log = new List<string>();
        // With PATH set to the temp folder only, netsh cannot be found. The result is a non-zero
        // code and a "netsh did not start" log line.
        Assert.NotEqual(0, RegraFirewall.CriarElevado(log.Add));
        Assert.Contains("netsh did not start", Assert.Single(log));
    }, path: Path.GetTempPath());
}
