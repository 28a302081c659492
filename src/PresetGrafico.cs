/*
 * Picks a graphics preset from a machine's GPUs, RAM and screen size, then writes resolution and
 * quality keys into the cfg entries of the client's config.xfs archive through ConfigPadrao, and
 * shadow settings into the player profile. PrimeiroAcesso applies a preset only when config.xfs
 * still matches the factory copy, while the launcher-facing Escolher overload applies one on
 * demand. Both paths go through AplicarEm, which backs up the file, writes it, rereads it and
 * restores the backup if the reread does not match. A JSON marker records the outcome and the
 * revision, so PrimeiroAcesso stops on later launches.
 */
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Fenviria.Launcher;

/// <summary>
/// Preset de qualidade/resolucao por maquina, gravado no config.xfs do cliente.
/// Resolucao e performance sao chaves separadas.
/// </summary>
public static class PresetGrafico
{
    /// <summary>
    /// Backup file in the client directory. Each apply overwrites it, and AplicarEm copies it back
    /// over config.xfs when the reread check fails.
    /// </summary>
    public const string Backup = "config.xfs.antes-preset";
    /// <summary>
    /// Marcar always writes this value. PrimeiroAcesso re-evaluates only markers with a lower
    /// revision.
    /// </summary>
    public const int RevisaoAtual = 2;
    private const long GB = 1024L * 1024 * 1024;

    public enum Preset { Leve, Padrao, HD }

    public sealed record Placa(string Nome, long VramBytes);
    public sealed record Maquina(
        IReadOnlyList<Placa> Placas, long RamBytes, int TelaLargura, int TelaAltura);
    /// <summary>
    /// Preset holds a preset name, "jogador", or "auto:" plus a name, as written by Marcar.
    /// </summary>
    public sealed record Marcador(string Preset, string Motivo, int Revisao);

    // Resolucoes candidatas, da maior para a menor.
    public static readonly (int W, int H)[] Resolucoes =
        { (1920, 1080), (1600, 900), (1366, 768), (1280, 720), (1024, 768) };

    /// <summary>
    /// Only an upper bound for Resolucao; the screen or the callback may force a smaller size.
    /// </summary>
    public static (int W, int H) Alvo(Preset p) => p switch
    {
        Preset.Leve => (1280, 720),
        Preset.Padrao => (1600, 900),
        _ => (1920, 1080),
    };

    /// <summary>
    /// Placas sem memoria dedicada.
    /// </summary>
    public static bool Integrada(string nome) => Regex.IsMatch(nome,
        @"Intel.*\b(HD|UHD|Iris)\b|Intel\(R\) Graphics|Radeon\(TM\) Graphics|Radeon Graphics|Vega \d+ Graphics|Radeon\(TM\) \d{3}M\b",
        RegexOptions.IgnoreCase);

    /// <summary>
    /// Placas virtuais/remotas nao contam como fisicas.
    /// </summary>
    public static bool Virtual(string nome) => Regex.IsMatch(nome,
        "Parsec|Virtual|Remote|Basic Display|Basic Render|Citrix|VMware|VirtualBox|Hyper-V|Mirage",
        RegexOptions.IgnoreCase);

    /// <summary>
    /// Example: 4 GB dedicated card, 16 GB RAM, 1920x1080 screen gives HD. The same card on a
    /// 1600x900 screen gives Padrao. With 6 GB RAM it gives Leve. A RAM or VRAM value of 0 is
    /// treated as unknown and skips its check.
    /// </summary>
    public static (Preset Preset, string Log) Escolher(Maquina m)
    {
        // Virtual adapters are dropped first, then integrated ones, and the dedicated card with
        // the most VRAM is the one judged.
        var fisicas = m.Placas.Where(p => !Virtual(p.Nome)).ToList();
        var dedicada = fisicas.Where(p => !Integrada(p.Nome)).OrderByDescending(p => p.VramBytes).FirstOrDefault();
        var ram = m.RamBytes > 0 ? $"{m.RamBytes / (double)GB:0.#} GB RAM" : "RAM ?";
        var tela = $"tela {m.TelaLargura}x{m.TelaAltura}";
        // Covers an empty adapter list too; the log then names "nenhuma".
        if (dedicada == null)
            return (Preset.Leve, $"so placa integrada ({string.Join("; ", fisicas.Select(p => p.Nome).DefaultIfEmpty("nenhuma"))}), {ram}, {tela}");

        var placa = $"{dedicada.Nome} {dedicada.VramBytes / (double)GB:0.#} GB";
        // 7.5 * GB compares in double, so a machine reporting 7.8 GB still passes the RAM check.
        if (m.RamBytes > 0 && m.RamBytes < 7.5 * GB) return (Preset.Leve, $"pouca RAM: {ram}, {placa}, {tela}");
        if (dedicada.VramBytes > 0 && dedicada.VramBytes < 1.875 * GB)
            return (Preset.Leve, $"pouca memoria de video: {placa}, {ram}, {tela}");

        // HD needs at least 3.875 GB VRAM and a screen at least 1920 wide and 1080 high. An
        // unknown screen size (0) falls to Padrao.
        return dedicada.VramBytes >= 3.875 * GB && m.TelaLargura >= 1920 && m.TelaAltura >= 1080
            ? (Preset.HD, $"{placa}, {ram}, {tela}")
            : (Preset.Padrao, $"{placa}, {ram}, {tela}");
    }

    /// Maior resolucao da lista, ate o alvo do preset, que cabe na tela e que a placa
    /// aceita; se nenhuma servir, 1024x768.
    public static (int W, int H) Resolucao(Preset p, int telaW, int telaH, Func<int, int, bool>? ok)
    {
        // Example: Padrao targets 1600x900. On a 1366x768 screen, 1920x1080 and 1600x900 are
        // skipped and 1366x768 is returned if ok accepts it. A screen dimension of 0 or less
        // disables the screen check, and a null ok accepts every size.
        var (alvoW, alvoH) = Alvo(p);
        foreach (var (w, h) in Resolucoes)
            if (w <= alvoW && h <= alvoH && (telaW <= 0 || telaH <= 0 || (w <= telaW && h <= telaH))
                                         && (ok == null || ok(w, h))) return (w, h);
        return (1024, 768);
    }

    /// <summary>
    /// AplicarEm rebuilds this dictionary to compare the reread PerformanceLevel, so both must stay
    /// in step.
    /// </summary>
    public static Dictionary<string, string> Chaves(Preset p, int w, int h) => new()
    {
        ["screenwidth"] = w.ToString(),
        ["screenheight"] = h.ToString(),
        ["PerformanceLevel"] = p switch { Preset.Leve => "0", Preset.Padrao => "1", _ => "2" },
        ["mipmapbias"] = p == Preset.HD ? "-3" : "-1",
        ["ModelShadow_proj_enable"] = p == Preset.Leve ? "0" : "1",
        ["ShadowDetail"] = p == Preset.Leve ? "0" : "1",
        ["VSyncOnFlip"] = "0",
    };

    /// <summary>
    /// Entries are decoded as Latin-1 so every byte maps to one char and back unchanged. Only the
    /// edited entries go to XfsTrocar, and a missing entry is skipped rather than created.
    /// </summary>
    public static byte[] Aplicar(byte[] xfs, IReadOnlyDictionary<string, string> chaves)
    {
        var arq = ConfigPadrao.XfsLer(xfs);
        var novo = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
        foreach (var nome in new[] { @"Root\autoexec.cfg", @"Root\display.cfg" })
        {
            if (!arq.TryGetValue(nome, out var d)) continue;
            var t = Encoding.Latin1.GetString(d);
            var soExistente = nome.EndsWith("display.cfg", StringComparison.OrdinalIgnoreCase);
            foreach (var (k, v) in chaves) t = Trocar(t, k, v, soExistente);
            novo[nome] = Encoding.Latin1.GetBytes(t);
        }
        return ConfigPadrao.XfsTrocar(xfs, novo);
    }

    // No autoexec a chave e acrescentada no fim do arquivo quando falta; no display so
    // troca o que ja existe.
    private static string Trocar(string t, string k, string v, bool soExistente)
    {
        // Matches lines that start with the quoted key and a quoted value. The key is
        // case-insensitive, and Replace rewrites every matching line.
        var re = new Regex("^\"" + Regex.Escape(k) + "\" \"[^\"]*\"", RegexOptions.Multiline | RegexOptions.IgnoreCase);
        var nova = $"\"{k}\" \"{v}\"";
        if (re.IsMatch(t)) return re.Replace(t, nova);
        if (soExistente) return t;
        // Keeps the file's existing line-ending style. A newline is added first when the text does
        // not already end with one.
        var nl = t.Contains("\r\n") ? "\r\n" : "\n";
        return (t.Length == 0 || t.EndsWith('\n') ? t : t + nl) + nova + nl;
    }

    // Perfil do jogador: ShadowLevel e ShadowDetail acompanham o preset.
    public static string Perfil(string txt, Preset p)
    {
        // Only lines of the exact form "Key = digits" at line start change, with the key
        // case-sensitive. Missing keys are not added.
        var alvo = p == Preset.Leve ? "0" : "1";
        foreach (var chave in new[] { "ShadowLevel", "ShadowDetail" })
            txt = Regex.Replace(txt, @"^" + chave + @" = \d+", chave + " = " + alvo, RegexOptions.Multiline);
        return txt;
    }

    /// <summary>
    /// display.cfg is searched before autoexec.cfg, so its value wins. The result is null when
    /// neither entry has the key.
    /// </summary>
    public static string? Valor(byte[] xfs, string chave)
    {
        var arq = ConfigPadrao.XfsLer(xfs);
        foreach (var nome in new[] { @"Root\display.cfg", @"Root\autoexec.cfg" })
        {
            if (!arq.TryGetValue(nome, out var d)) continue;
            var m = Regex.Match(Encoding.Latin1.GetString(d),
                "^\"" + Regex.Escape(chave) + "\" \"([^\"]*)\"", RegexOptions.Multiline | RegexOptions.IgnoreCase);
            if (m.Success) return m.Groups[1].Value;
        }
        return null;
    }

    /// <summary>
    /// Aplica o preset no primeiro acesso, so se o config.xfs ainda for o de fabrica;
    /// opcoes que o jogador ja mexeu ficam como estao.
    /// </summary>
    public static List<string> PrimeiroAcesso(string clientDir, string marcador,
        Func<Maquina> maquina, Func<int, int, bool>? resolucaoOk)
    {
        var log = new List<string>();
        var feito = LerMarcador(marcador);
        // Markers at the current revision or later, including an unreadable marker, end here with
        // nothing touched.
        if (feito != null && feito.Revisao >= RevisaoAtual) return log;
        var cfg = Path.Combine(clientDir, ConfigPadrao.Arquivo);
        var fabrica = Path.Combine(clientDir, ConfigPadrao.Padrao);
        try
        {
            // No marker is written here, so the next launch tries again.
            if (!File.Exists(cfg) || !File.Exists(fabrica)) { log.Add("PRESET nao aplicado: config.xfs ou config.default.xfs faltando"); return log; }
            var atual = File.ReadAllBytes(cfg);
            var deFabrica = File.ReadAllBytes(fabrica);
            string onde;
            if (feito != null) // marcador de revisao anterior: escolhe de novo so se ainda for de fabrica
            {
                // Re-chooses only for an older "jogador" marker whose resolution and
                // PerformanceLevel are still factory. Otherwise the marker is rewritten at the
                // current revision with its old preset.
                if (feito.Preset != "jogador" || !GraficoDeFabrica(atual, deFabrica))
                {
                    Marcar(marcador, feito.Preset, feito.Motivo + " (revisao 2: nada mudado)");
                    log.Add($"PRESET revisao 2: nada mudado (marcado {feito.Preset}, resolucao {ConfigPadrao.Ler(atual)?.Resolucao})");
                    return log;
                }
                onde = "na revisao 2 (resolucao e qualidade ainda de fabrica)";
            }
            else
            {
                // Without a marker, any byte difference from the factory file marks the config as
                // the player's, which is permanent.
                if (!atual.AsSpan().SequenceEqual(deFabrica)) { Marcar(marcador, "jogador", "config.xfs ja tinha as opcoes do jogador"); log.Add("PRESET nao aplicado: config.xfs ja e do jogador (marcado, nao volta a tentar)"); return log; }
                onde = "no primeiro acesso";
            }
            // The machine probe runs only after every check above has passed.
            var maq = maquina();
            var (preset, motivo) = Escolher(maq);
            var (w, h) = Resolucao(preset, maq.TelaLargura, maq.TelaAltura, resolucaoOk);
            var erro = AplicarEm(clientDir, atual, preset, w, h);
            // AplicarEm has already restored config.xfs, and no marker is written, so the next
            // launch retries.
            if (erro != null) { log.Add($"PRESET FALHA {preset} {w}x{h}: {erro}"); return log; }
            Marcar(marcador, preset.ToString(), $"{w}x{h}; {motivo}");
            // The logged values are read back from disk, not taken from Chaves.
            var depois = File.ReadAllBytes(cfg);
            log.Add($"PRESET {preset} aplicado {onde}: {w}x{h} PerformanceLevel={Valor(depois, "PerformanceLevel")} sombra={Valor(depois, "ShadowDetail")} ({motivo})");
        }
        catch (Exception e) { log.Add("PRESET FALHA " + e.Message); }
        return log;
    }

    /// <summary>
    /// Compares only width, height and PerformanceLevel. The result is false when either file
    /// cannot be parsed, and two absent PerformanceLevel values count as equal.
    /// </summary>
    public static bool GraficoDeFabrica(byte[] atual, byte[] fabrica)
    {
        var a = ConfigPadrao.Ler(atual);
        var b = ConfigPadrao.Ler(fabrica);
        return a != null && b != null && a.Largura == b.Largura && a.Altura == b.Altura
            && Valor(atual, "PerformanceLevel") == Valor(fabrica, "PerformanceLevel");
    }

    /// <summary>
    /// Aplica o preset escolhido no launcher; sem escolha (null) calcula pela maquina.
    /// </summary>
    public static (Preset Preset, (int W, int H) Resolucao, string Log) Escolher(string clientDir,
        string marcador, Preset? escolha, Func<Maquina> maquina, Func<int, int, bool>? resolucaoOk)
    {
        // Ignores the marker. An explicit choice skips the machine heuristic, but the machine is
        // still probed for the screen size.
        var cfg = Path.Combine(clientDir, ConfigPadrao.Arquivo);
        try
        {
            // Nothing is written, and the result carries the fallback Padrao with size (0, 0).
            if (!File.Exists(cfg)) return (Preset.Padrao, (0, 0), "config.xfs faltando");
            var maq = maquina();
            var (preset, origem) = escolha is { } e ? (e, "escolhido no launcher") : Escolher(maq);
            if (escolha is null) origem = "automatico no launcher: " + origem;
            var (w, h) = Resolucao(preset, maq.TelaLargura, maq.TelaAltura, resolucaoOk);
            var erro = AplicarEm(clientDir, File.ReadAllBytes(cfg), preset, w, h);
            if (erro != null) return (preset, (w, h), erro);
            // Automatic choices are marked "auto:" plus the preset name, explicit ones with the
            // bare name.
            Marcar(marcador, escolha is null ? "auto:" + preset : preset.ToString(), $"{w}x{h}; {origem}");
            // A null log means success; failures return the message instead.
            return (preset, (w, h), null);
        }
        catch (Exception ex) { return (Preset.Padrao, (0, 0), ex.Message); }
    }

    /// <summary>
    /// Order matters: the backup precedes the write so a bad write can be undone, and the profile
    /// is touched only after the reread checks for key bindings (TemTeclas), the requested size and
    /// the expected PerformanceLevel.
    /// </summary>
    private static string? AplicarEm(string clientDir, byte[] atual, Preset preset, int w, int h)
    {
        var cfg = Path.Combine(clientDir, ConfigPadrao.Arquivo);
        var novo = Aplicar(atual, Chaves(preset, w, h));
        File.Copy(cfg, Path.Combine(clientDir, Backup), true);
        File.WriteAllBytes(cfg, novo);
        var depois = File.ReadAllBytes(cfg);
        var d = ConfigPadrao.Ler(depois);
        if (d == null || !d.TemTeclas || d.Largura != w || d.Altura != h
            || Valor(depois, "PerformanceLevel") != Chaves(preset, w, h)["PerformanceLevel"])
        {
            File.Copy(Path.Combine(clientDir, Backup), cfg, true);
            return "releitura nao conferiu, config.xfs voltou do backup";
        }
        // The profile gets its own ".antes-preset" copy and is rewritten in Latin-1.
        var perfil = Path.Combine(clientDir, "Profiles", "Player.txt");
        if (File.Exists(perfil))
        {
            File.Copy(perfil, perfil + ".antes-preset", true);
            File.WriteAllText(perfil, Perfil(File.ReadAllText(perfil, Encoding.Latin1), preset), Encoding.Latin1);
        }
        return null;
    }

    /// Marcador de versoes anteriores ao campo revisao tem 1. Marcador ilegivel conta
    /// como escolha do jogador.
    public static Marcador? LerMarcador(string marcador)
    {
        // A missing file gives null. Missing or non-string fields become empty strings, and a
        // missing or non-integer revisao becomes 1, so such markers are re-evaluated.
        try
        {
            if (!File.Exists(marcador)) return null;
            using var j = JsonDocument.Parse(File.ReadAllText(marcador));
            var raiz = j.RootElement;
            string S(string k) => raiz.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString()! : "";
            var revisao = raiz.TryGetProperty("revisao", out var rv) && rv.TryGetInt32(out var n) ? n : 1;
            return new Marcador(S("preset"), S("motivo"), revisao);
        }
        catch (Exception)
        {
            // A read or parse failure counts as the player's choice at the current revision, so
            // PrimeiroAcesso returns at once without changes.
            return new Marcador("jogador", "preset.json ilegivel", RevisaoAtual);
        }
    }

    private static void Marcar(string marcador, string preset, string motivo)
    {
        // Creates the marker's folder first. The JSON also stores the local time in sortable "s"
        // format.
        Directory.CreateDirectory(Path.GetDirectoryName(marcador)!);
        File.WriteAllText(marcador, JsonSerializer.Serialize(
            new { preset, motivo, revisao = RevisaoAtual, when = DateTime.Now.ToString("s") }));
    }
}
