/*
 * Tests the play path. ConfigPadrao.Garantir repairs or replaces config.xfs before launch,
 * PrimeiroAcesso applies a preset once on a factory config, ConfigPadrao.Salvar keeps a player
 * copy, Escolher picks presets from machine specs, and Diagnostico builds the open and close
 * reports. The fixtures differ only in whether the movement keys are present, the resolution and
 * the performance level.
 */
using System.Text.Json;
using static Fenviria.Launcher.PresetGrafico;

namespace Fenviria.Launcher.Tests;

public class PlayTests
{
    private const long GB = 1L << 30;
    /// <summary>
    /// Bom has the keys and 1600x900. SemTeclas has no keys. Fabrica has the keys, 1024x768 and
    /// PerformanceLevel 0.
    /// </summary>
    private static readonly byte[] Bom = Xfs.Criar(Xfs.Teclas, Xfs.Tela(1600, 900));
    private static readonly byte[] SemTeclas = Xfs.Criar("", Xfs.Tela(1600, 900));
    private static readonly byte[] Fabrica = Xfs.Criar(Xfs.Teclas, Xfs.Tela(1024, 768, "0"));

    private static Maquina Pc(long ram, int w, int h, params (string Nome, long Vram)[] placas) =>
        new(placas.Select(p => new Placa(p.Nome, p.Vram)).ToList(), ram, w, h);

    private static readonly Maquina Forte = Pc(16 * GB, 1920, 1080, ("NVIDIA GeForce RTX 3060", 12 * GB));

    [Fact]
    public async Task Play_ConfigGuaranteedPresetAppliedAndDiagnosticsSent()
    {
        using var p = new Pasta();
        using var s = new ServidorLocal();
        s.Json("/api/diag", """{"ok":true}""");
        File.WriteAllBytes(p["config.default.xfs"], Fabrica);
        File.WriteAllBytes(p["config.xfs"], Xfs.Criar("", Xfs.Tela(1024, 768, "0")));
        string copia = p[Path.Combine("user", "config.xfs")], marcador = p[Path.Combine("user", "preset.json")];
        // This predicate plays the part of the monitor check: any width up to 1920 is accepted.
        Func<int, int, bool> ok = (w, h) => w <= 1920;

        // config.xfs has no keys and no player copy exists, so Garantir restores the default.
        // PrimeiroAcesso then sees a factory config and applies HD.
        var log = ConfigPadrao.Garantir(p.Dir, copia, ok).Concat(PrimeiroAcesso(p.Dir, marcador, () => Forte, ok)).ToList();

        Assert.Contains("config.xfs restored from the default", log);
        // log[^1] is the last entry, the one written by PrimeiroAcesso.
        Assert.StartsWith("PRESET HD aplicado no primeiro acesso: 1920x1080 PerformanceLevel=2 sombra=1", log[^1]);
        var api = new LauncherApi(s.Url);
        string cfg = p["config.xfs"];
        await api.DiagAsync("ana", "abrir", Diagnostico.Abrir("1.0.0", "1.2", "abc", "LOCAL", true, 0, true,
            ConfigPadrao.Ler(cfg), ConfigPadrao.Video(cfg), "RTX 3060")!);
        var abrir = JsonDocument.Parse(s.Pedidos.Last().Corpo).RootElement;
        Assert.Equal("abrir", abrir.GetProperty("fase").GetString());
        Assert.Equal("1920x1080", abrir.GetProperty("dados").GetProperty("config_resolucao").GetString());
        Assert.StartsWith("VIDEO config HardwareCursor=-", abrir.GetProperty("dados").GetProperty("video").GetString());

        // The config now has keys, so Salvar copies it and reports the key count and resolution.
        Assert.StartsWith("config.xfs saved to the player copy (keys=4, resolution=1920x1080)", ConfigPadrao.Salvar(p.Dir, copia));
        p.Escrever("wtnet.log", "[10:00:00.000] [INFO] FPS: 50\n");
        await api.DiagAsync("ana", "fechar", Diagnostico.Fechar(0, 30.04, ConfigPadrao.Ler(cfg), Diagnostico.LerWtnet(p.Dir))!);
        var fechar = JsonDocument.Parse(s.Pedidos.Last().Corpo).RootElement.GetProperty("dados");
        // 30.04 minutes is sent as 30.0, and fps comes from the single FPS line written to
        // wtnet.log.
        Assert.Equal((30.0, 50), (fechar.GetProperty("minutos").GetDouble(), fechar.GetProperty("wtnet").GetProperty("fps").GetInt32()));
    }

    [Fact]
    public void Garantir_RestoresFromThePlayerCopyAndKeepsTheBrokenFile()
    {
        using var p = new Pasta();
        File.WriteAllBytes(p["config.xfs"], SemTeclas);
        File.WriteAllBytes(p["copia.xfs"], Bom);

        // SemTeclas fails the key check, the player copy replaces it, and the broken file is kept
        // as config.xfs.incompleto.
        var log = ConfigPadrao.Garantir(p.Dir, p["copia.xfs"]);

        Assert.StartsWith(ConfigPadrao.SemTeclas + " config.xfs without movement keys (keys=0", log[0]);
        Assert.Equal(["config.xfs restored from the player copy", "CHECK config OK keys=4 resolution=1600x900"], log[1..]);
        Assert.Equal(Bom, File.ReadAllBytes(p["config.xfs"]));
        Assert.Equal(SemTeclas, File.ReadAllBytes(p["config.xfs.incompleto"]));
        // A second call finds a good config and only logs the check.
        Assert.Equal(["CHECK config OK keys=4 resolution=1600x900"], ConfigPadrao.Garantir(p.Dir, p["copia.xfs"]));
    }

    [Fact]
    public void Garantir_AResolutionTheMonitorRefusesGoesToTheDefault()
    {
        using var p = new Pasta();
        File.WriteAllBytes(p["config.xfs"], Bom);
        File.WriteAllBytes(p["copia.xfs"], Bom);
        var padrao = Xfs.Criar(Xfs.Teclas, "");
        File.WriteAllBytes(p["config.default.xfs"], padrao);

        // The monitor refuses 1600, so the default replaces the config even though the player copy
        // is good. The default has no display.cfg values, so the resolution shows as "?".
        var log = ConfigPadrao.Garantir(p.Dir, p["copia.xfs"], (w, h) => w < 1600);

        Assert.Equal([ConfigPadrao.FalhaResolucao + " 1600x900 not supported by the monitor", "config.xfs restored from the default",
                      "saved resolution 1600x900 -> chosen ?", "CHECK config OK keys=4 resolution=?"], log);
        Assert.Equal(padrao, File.ReadAllBytes(p["config.xfs"]));

        File.WriteAllText(p["config.xfs"], "não é xfs");
        File.Delete(p["config.default.xfs"]);
        File.Delete(p["copia.xfs"]);
        // Unreadable text with neither a copy nor a default ends in the FalhaConfig line.
        Assert.Equal(["config.xfs unreadable", ConfigPadrao.FalhaConfig + " no player copy and no config.default.xfs with keys"],
            ConfigPadrao.Garantir(p.Dir, p["copia.xfs"]));
    }

    [Fact]
    public void Salvar_KeepsTheCopyUnlessTheConfigHasMovementKeys()
    {
        using var p = new Pasta();
        string copia = p[Path.Combine("user", "config.xfs")];
        // With no config.xfs, Salvar returns null. The first save returns a message, and an
        // unchanged second save returns null again.
        Assert.Null(ConfigPadrao.Salvar(p.Dir, copia));
        File.WriteAllBytes(p["config.xfs"], Bom);
        Assert.NotNull(ConfigPadrao.Salvar(p.Dir, copia));
        Assert.Null(ConfigPadrao.Salvar(p.Dir, copia));

        File.WriteAllBytes(p["config.xfs"], SemTeclas);
        // A config without keys does not overwrite the copy, which still holds Bom.
        Assert.EndsWith("player copy kept", ConfigPadrao.Salvar(p.Dir, copia));
        Assert.Equal(Bom, File.ReadAllBytes(copia));
    }

    [Fact]
    public void Escolher_ByTheMachine()
    {
        // HD at 1920x1080, but Padrao when the same machine has a 1600x900 screen.
        Assert.Equal(Preset.HD, Escolher(Forte).Preset);
        Assert.Equal(Preset.Padrao, Escolher(Forte with { TelaLargura = 1600, TelaAltura = 900 }).Preset);
        // RAM and VRAM of 0 give Padrao.
        Assert.Equal(Preset.Padrao, Escolher(Pc(0, 1920, 1080, ("Radeon RX 580", 0))).Preset);
        // 4 GB RAM gives Leve, as does a card with only 1 GB VRAM.
        Assert.Equal(Preset.Leve, Escolher(Forte with { RamBytes = 4 * GB }).Preset);
        Assert.Equal(Preset.Leve, Escolher(Pc(16 * GB, 1920, 1080, ("GeForce GT 710", 1 * GB))).Preset);
        // A virtual display adapter with 8 GB is ignored, leaving only the integrated card, so the
        // pick is Leve; the reason names that card, the RAM and the screen.
        var (leve, motivo) = Escolher(Pc(16 * GB, 1920, 1080, ("Intel(R) UHD Graphics 620", 0), ("Parsec Virtual Display Adapter", 8 * GB)));
        Assert.Equal((Preset.Leve, "so placa integrada (Intel(R) UHD Graphics 620), 16 GB RAM, tela 1920x1080"), (leve, motivo));
        // HD steps down to 1600x900 when 1920 is refused. Leve never goes below 1024x768, even on
        // an 800x600 screen.
        Assert.Equal((1600, 900), Resolucao(Preset.HD, 1920, 1080, (w, h) => w != 1920));
        Assert.Equal((1024, 768), Resolucao(Preset.Leve, 800, 600, null));
    }

    [Fact]
    public void PrimeiroAcesso_OnlyOnAFactoryConfigAndOnce()
    {
        using var p = new Pasta();
        File.WriteAllBytes(p["config.default.xfs"], Fabrica);
        File.WriteAllBytes(p["config.xfs"], Fabrica);
        string marcador = p["preset.json"];
        // A factory config gets a preset and a marker at RevisaoAtual. The second call returns
        // empty without calling the machine function, which would throw.
        Assert.NotEmpty(PrimeiroAcesso(p.Dir, marcador, () => Forte, null));
        Assert.Equal(("HD", RevisaoAtual), (LerMarcador(marcador)!.Preset, LerMarcador(marcador)!.Revisao));
        Assert.Empty(PrimeiroAcesso(p.Dir, marcador, () => throw new InvalidOperationException(), null));

        // the player's own config is left alone and marked
        File.Delete(marcador);
        File.WriteAllBytes(p["config.xfs"], Bom);
        // A config that is not the factory's is left unchanged and marked "jogador".
        Assert.StartsWith("PRESET nao aplicado: config.xfs ja e do jogador", Assert.Single(PrimeiroAcesso(p.Dir, marcador, () => Forte, null)));
        Assert.Equal(Bom, File.ReadAllBytes(p["config.xfs"]));
        Assert.Equal("jogador", LerMarcador(marcador)!.Preset);

        // a revision-1 marker of the player whose graphics are still the factory's: chosen again
        File.WriteAllText(marcador, """{"preset":"jogador","motivo":"antigo"}""");
        File.WriteAllBytes(p["config.xfs"], Xfs.Criar(Xfs.Teclas + "bind \"x\"\n", Xfs.Tela(1024, 768, "0")));
        Assert.Contains("na revisao 2", Assert.Single(PrimeiroAcesso(p.Dir, marcador, () => Pc(4 * GB, 1366, 768), null)));
        Assert.Equal("1280x720", ConfigPadrao.Ler(p["config.xfs"])!.Resolucao);
    }

    [Fact]
    public void Diagnostico_SummariesDropUserPathsAndMaskAddresses()
    {
        var abrir = Diagnostico.Abrir("1.0.0", "1.2", null, "LOCAL", true, 2, false,
            new ConfigPadrao.Estado(4, true, 1600, 900), " ", @"C:\Users\ana\placa");
        // The null dll, the blank video text and the card name that holds a user path are left
        // out. The remaining keys come in this order.
        Assert.Equal(["ambiente", "arquivos_ok", "reparados", "firewall", "launcher", "versao", "config_teclas", "config_resolucao"], abrir.Keys);

        var wtnet = string.Join("\n", new[] { "[INFO] AFK reconectou", "[INFO] FPS: 20 Ping: 80 ms", "[INFO] FPS: 45 Ping: 40 ms",
            "Patch failed", "conexao falhou com 10.0.0.5", "[ERROR] C:\\Users\\ana\\x", "[ERROR] HANG mundo", "[WARN] e1",
            "[WARN] e2", "[WARN] e3", "[WARN] e4", "[ERROR] EXC NullReference" }.Select(l => "[10:00:00.000] " + l)) + "\n";
        var r = Diagnostico.ResumoWtnet(wtnet);
        // afk counts the reconnect line. fps 20 and ping 80 match the first FPS line, which also
        // has the lower FPS and the higher ping.
        Assert.Equal((1, 20, 80), ((int)r["afk"], (int)r["fps"], (int)r["ping"]));
        // Only these five come back, without the timestamp and level tags. The line with a user
        // path, e1 and the untagged lines are not among them.
        Assert.Equal(["e2", "e3", "e4", "HANG mundo", "EXC NullReference"], (List<string>)r["erros"]);
        // An empty log still reports afk.
        Assert.Equal(["afk"], Diagnostico.ResumoWtnet("").Keys);

        var fechar = Diagnostico.Fechar(null, 12.345, null, "conexao falhou com 10.0.0.5");
        // 12.345 minutes rounds to 12.3, and a null exit code leaves codigo_saida out.
        Assert.Equal(12.3, fechar["minutos"]);
        Assert.False(fechar.ContainsKey("codigo_saida"));
        // The address inside the wtnet error text is masked.
        Assert.Equal(["conexao falhou com x.x.x.x"], (List<string>)((Dictionary<string, object>)fechar["wtnet"])["erros"]);

        // Limpar cuts at 200 characters, turns newlines into spaces, and returns null for a user
        // path or for whitespace only.
        Assert.Equal(200, Diagnostico.Limpar(new string('a', 300))!.Length);
        Assert.Equal("a b", Diagnostico.Limpar("a\r\nb".Replace("\r\n", "\n")));
        Assert.Null(Diagnostico.Limpar("/Users/ana/log"));
        Assert.Null(Diagnostico.Limpar("  "));
    }
}
