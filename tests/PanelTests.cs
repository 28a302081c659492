/*
 * Covers the panel features: registration, sending cleaned logs, the lobby window switch in the
 * INI file and applying a chosen graphics preset to config.xfs. Most tests write real files into a
 * Pasta and check the bytes and text left on disk.
 */
using System.Text;
using System.Text.Json;
using static Fenviria.Launcher.PresetGrafico;

namespace Fenviria.Launcher.Tests;

public class PanelTests
{
    [Fact]
    public async Task Register_SendsTheFormAndReadsTheReply()
    {
        using var s = new ServidorLocal();
        s.Json("/api/register", """{"ok":true,"id":3,"username":"ana","emailPendente":true,"emailMascarado":"a***@x.com"}""");
        var api = new LauncherApi(s.Url);

        // The assertion below shows that Countries.All[1] has the code "ar".
        ApiResult r = await api.RegisterAsync("ana", "s3nha", "CONV", Countries.All[1].Code, "ana@x.com", "ana@x.com");

        Assert.Equal((true, 3, true, "a***@x.com"), (r.Ok, r.Id, r.EmailPendente, r.EmailMascarado));
        // The raw body text is compared, so property names and their order are part of what is
        // checked.
        Assert.Equal("""{"username":"ana","password":"s3nha","invite":"CONV","country":"ar","email":"ana@x.com","email2":"ana@x.com"}""",
            s.Pedidos.Single().Corpo);
        s.Json("/api/register", """{"ok":false,"error":"Esse usuário já existe"}""");
        // Null fields still make a valid request, and the server's error text comes back in Error.
        r = await api.RegisterAsync("ana", "s3nha", null, null, null, null);
        Assert.Equal((false, "Esse usuário já existe"), (r.Ok, r.Error));
    }

    [Fact]
    public async Task SendLogs_OneCleanedPackage()
    {
        using var p = new Pasta();
        using var s = new ServidorLocal();
        s.Json("/api/logs", """{"ok":true}""");
        // The log holds an IPv4 address and a Windows user folder whose name contains a space.
        var log = p.Escrever("launcher.log", @"start 192.168.1.20 C:\Users\Ana Maria\AppData\x");
        p.Escrever("wtnet.prev.log", "D:/users/bob/jogo");

        var pacote = EnvioLogs.Montar(p.Dir, log, new() { ["ambiente"] = "LOCAL" });
        ApiResult r = await new LauncherApi(s.Url).SendLogsAsync("ana", "s3nha", pacote);

        Assert.True(r.Ok);
        var corpo = JsonDocument.Parse(s.Pedidos.Single().Corpo).RootElement;
        // The IP becomes x.x.x.x and the user folder name becomes "_" with either slash style.
        // wtnet.log is absent so its field is "". The extra data goes under "dados".
        Assert.Equal(("ana", "s3nha", @"start x.x.x.x C:\Users\_\AppData\x", "", "D:/users/_/jogo", "LOCAL"),
            (corpo.GetProperty("username").GetString(), corpo.GetProperty("password").GetString(),
             corpo.GetProperty("launcher").GetString(), corpo.GetProperty("wtnet").GetString(),
             corpo.GetProperty("wtnetPrev").GetString(), corpo.GetProperty("dados").GetProperty("ambiente").GetString()));
        // A folder that does not exist and no launcher log give a package marked empty.
        Assert.True(EnvioLogs.Montar(p["vazia"], null, new()).Vazio);
    }

    [Fact]
    public void EnvioLogs_KeepsTheTailOfLongLogs()
    {
        // Max+3 characters keep only the last Max: Max-3 'a' followed by "fim".
        var longo = new string('a', EnvioLogs.Max) + "fim";
        Assert.Equal(new string('a', EnvioLogs.Max - 3) + "fim", EnvioLogs.Limpar(longo));
        Assert.Equal("", EnvioLogs.Limpar(null));

        // a log larger than twice Max is read from its end
        using var p = new Pasta();
        // 500,000 characters is more than twice Max, so this takes the read-from-the-end path.
        // Both the tail and the exact length Max are checked.
        File.WriteAllText(p["wtnet.log"], new string('b', 500_000) + "ultima linha", Encoding.UTF8);
        Assert.EndsWith("bultima linha", EnvioLogs.Montar(p.Dir, null, new()).Wtnet);
        Assert.Equal(EnvioLogs.Max, EnvioLogs.Montar(p.Dir, null, new()).Wtnet.Length);
    }

    [Fact]
    public void WindowMode_OnlyTheLobbyKeyChanges()
    {
        using var p = new Pasta();
        Assert.False(LobbyJanela.Ligado(p.Dir));
        LobbyJanela.Gravar(p.Dir, true);
        Assert.True(LobbyJanela.Ligado(p.Dir));
        // A missing file is created with a lowercase [lobby] section and \n line endings.
        Assert.Equal("[lobby]\njanela=1\n", File.ReadAllText(p[LobbyJanela.Arquivo]));

        // The section name differs in case, the key has spaces and a duplicate, lines end in CRLF
        // and the text is Latin-1.
        File.WriteAllText(p[LobbyJanela.Arquivo], "; comentário\r\n[video]\r\njanela=1\r\n\r\n[Lobby]\r\nnome=x\r\njanela = 1\r\njanela=1\r\n[outro]\r\ny=2", Encoding.Latin1);
        LobbyJanela.Gravar(p.Dir, false);
        // Only the first janela in [Lobby] is rewritten, the duplicate is dropped, [video]'s key
        // and the other lines stay, and a final CRLF is added.
        Assert.Equal("; comentário\r\n[video]\r\njanela=1\r\n\r\n[Lobby]\r\nnome=x\r\njanela=0\r\n[outro]\r\ny=2\r\n",
            File.ReadAllText(p[LobbyJanela.Arquivo], Encoding.Latin1));
        Assert.False(LobbyJanela.Ligado(p.Dir));

        // With no section, one is appended after a blank line.
        Assert.Equal("a=1\n\n[lobby]\njanela=1\n", LobbyJanela.Trocar("a=1\n", true));
        Assert.Equal("[lobby]\njanela=0\nb=2\n", LobbyJanela.Trocar("[lobby]\nb=2\n", false));
        // Any non-zero value counts as on, including -1, with spaces allowed around "=".
        Assert.True(LobbyJanela.LigadoNoTexto("[lobby]\n  janela = -1"));
        // A janela key under another section does not count.
        Assert.False(LobbyJanela.LigadoNoTexto("[video]\njanela=1\n[lobby]\n"));
    }

    [Fact]
    public void GraphicsPreset_ChosenInTheLauncher()
    {
        using var p = new Pasta();
        var original = Xfs.Criar(Xfs.Teclas, Xfs.Tela(1024, 768, "2"));
        File.WriteAllBytes(p["config.xfs"], original);
        p.Escrever(Path.Combine("Profiles", "Player.txt"), "ShadowLevel = 1\nShadowDetail = 1\n");
        string marcador = p[Path.Combine("user", "preset.json")];
        // Maquina takes the cards with their VRAM, the RAM and the screen size.
        var pc = new Maquina([new Placa("GeForce GTX 1060", 6L << 30)], 16L << 30, 1920, 1080);

        // An explicit Leve wins over the machine, which would pick HD, and gives 1280x720 with no
        // log line.
        Assert.Equal((Preset.Leve, (1280, 720), (string?)null), Escolher(p.Dir, marcador, Preset.Leve, () => pc, null));

        var cfg = File.ReadAllBytes(p["config.xfs"]);
        Assert.Equal(("1280x720", "0"), (ConfigPadrao.Ler(cfg)!.Resolucao, Valor(cfg, "PerformanceLevel")));
        // The backup file holds the config exactly as it was before the change.
        Assert.Equal(original, File.ReadAllBytes(p[Backup]));
        // Choosing Leve also lowers the shadow settings in Profiles/Player.txt to 0.
        Assert.Equal("ShadowLevel = 0\nShadowDetail = 0\n", File.ReadAllText(p[Path.Combine("Profiles", "Player.txt")]));
        Assert.Equal("Leve", LerMarcador(marcador)!.Preset);

        // A null preset means the machine decides, and the marker then records "auto:HD".
        Assert.Equal((Preset.HD, (1920, 1080), (string?)null), Escolher(p.Dir, marcador, null, () => pc with { Placas = [new("RTX 4070", 12L << 30)] }, null));
        Assert.Equal("auto:HD", LerMarcador(marcador)!.Preset);

        // display.cfg without the resolution: the re-read fails and the backup comes back
        var semTela = Xfs.Criar(Xfs.Teclas, "\"PerformanceLevel\" \"0\"\n");
        File.WriteAllBytes(p["config.xfs"], semTela);
        // A config that cannot be read back after the change is restored from the backup, and the
        // earlier marker stays.
        Assert.Equal("releitura nao conferiu, config.xfs voltou do backup", Escolher(p.Dir, marcador, Preset.Padrao, () => pc, null).Log);
        Assert.Equal(semTela, File.ReadAllBytes(p["config.xfs"]));
        Assert.Equal("auto:HD", LerMarcador(marcador)!.Preset);
        File.Delete(p["config.xfs"]);
        Assert.Equal("config.xfs faltando", Escolher(p.Dir, marcador, Preset.HD, () => pc, null).Log);
    }
}
