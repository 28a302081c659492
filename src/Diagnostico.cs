using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using System;
using System.Collections.Generic;

namespace Fenviria.Launcher;

// Registro diagnóstico do jogo. Tudo que entra aqui passa por Limpar antes
// de ser gravado ou enviado, então privacidade é regra do código, não de quem
// monta o resumo: sem caminho de usuário e sem IP.
public static class Diagnostico
{
    // Bloco de um login: quantos AFK reconectaram, o menor FPS e o maior ping
    // informados no log e os erros do wtnet.
    public static Dictionary<string, object> ResumoWtnet(string texto)
    {
        int afk = 0;
        int? fpsMin = null;
        int? pingMax = null;
        var erros = new List<string>();
        foreach (var crua in texto.Split('\n'))
        {
            // The timestamp comes off first and then the level tag, so the "AFK" prefix check and
            // the "Patch " exclusion see the message text itself.
            var l = Hora.Replace(crua.TrimEnd('\r'), "");
            var nivel = Nivel.Match(l);
            if (nivel.Success) l = l[nivel.Length..];   // tira o [ERROR] do início
            if (l.Length == 0) continue;
            if (l.StartsWith("AFK", StringComparison.OrdinalIgnoreCase)) afk++;
            var fps = Fps.Match(l);
            if (fps.Success) fpsMin = Math.Min(fpsMin ?? int.MaxValue, int.Parse(fps.Groups[1].Value));
            var p = Ping.Match(l);
            if (p.Success) pingMax = Math.Max(pingMax ?? int.MinValue, int.Parse(p.Groups[1].Value));
            // A line with a level counts as an error whenever the level is not INFO, so WARN lines
            // count too. A line with no level needs an error keyword, and lines starting with
            // "Patch " never count.
            var erro = nivel.Success ? nivel.Groups[1].Value != "INFO"
                : Erro.IsMatch(l) && !l.StartsWith("Patch ", StringComparison.Ordinal);
            // Limpar returns null for any line holding a user path, so such a line is dropped
            // entirely rather than masked.
            if (erro) { var t = Limpar(l); if (t is not null) erros.Add(t); }
        }
        var r = new Dictionary<string, object> { ["afk"] = afk };
        if (fpsMin.HasValue) r["fps"] = fpsMin.Value;
        if (pingMax.HasValue) r["ping"] = pingMax.Value;
        if (erros.Count > 0)
        {
            var graves = erros.Where(ErroGrave).ToList();
            var outroErro = erros.Where(e => !ErroGrave(e)).ToList();
            // Only the last five exceptions or hangs are kept. If there are seven, restante
            // becomes 0 and no ordinary errors are added.
            graves = graves.Skip(Math.Max(0, graves.Count - 5)).ToList();
            // Example: 2 grave and 6 other errors give restante 3, so the list is the last 3
            // others followed by both grave ones, 5 items in all.
            var restante = 5 - graves.Count;
            // A lista continua limitada a cinco itens, mas exceções e
            // travamentos têm prioridade sobre os demais erros.
            r["erros"] = outroErro.Skip(Math.Max(0, outroErro.Count - restante))
                .Concat(graves).ToList();
        }
        return r;
    }

    // Linha de abertura: ambiente, versões, arquivos, firewall, configuração, vídeo e placa.
    public static Dictionary<string, object> Abrir(string? launcher, string? versao, string? dll,
        string ambiente, bool arquivosOk, int reparados, bool firewall,
        ConfigPadrao.Estado? config, string? video, string? placa)
    {
        var d = new Dictionary<string, object>
        {
            ["ambiente"] = ambiente, ["arquivos_ok"] = arquivosOk,
            ["reparados"] = reparados, ["firewall"] = firewall,
        };
        Por(d, "launcher", launcher);
        Por(d, "versao", versao);
        Por(d, "dll", dll);
        if (config is not null) { d["config_teclas"] = config.TeclasTeclado; d["config_resolucao"] = config.Resolucao; }
        Por(d, "video", video);
        Por(d, "placa", placa);
        return d;
    }

    // Linha de fechamento: duração, código de saída do processo e configuração.
    // wtnetLog é o texto do wtnet.log da sessão; null não entra.
    public static Dictionary<string, object> Fechar(int? codigoSaida, double minutos,
        ConfigPadrao.Estado? config, string? wtnetLog)
    {
        // Minutes are rounded to one decimal, so 12.345 is stored as 12.3.
        var d = new Dictionary<string, object> { ["minutos"] = Math.Round(minutos, 1) };
        if (codigoSaida.HasValue) d["codigo_saida"] = codigoSaida.Value;
        if (config is not null) { d["config_teclas"] = config.TeclasTeclado; d["config_resolucao"] = config.Resolucao; }
        if (wtnetLog is not null) d["wtnet"] = ResumoWtnet(wtnetLog);
        return d;
    }

    // Lê o wtnet.log do jogo (ou o wtnet.prev.log da vez passada). Lê com
    // compartilhamento de escrita e retorna null se faltar ou falhar: nada
    // que impeça o fechamento.
    public static string? LerWtnet(string clientDir, bool anterior = false)
    {
        try
        {
            var arq = Path.Combine(clientDir, anterior ? "wtnet.prev.log" : "wtnet.log");
            if (!File.Exists(arq)) return null;
            // Sharing ReadWrite and Delete lets the game keep writing to the log or rotate it
            // while it is being read.
            using var fs = new FileStream(arq, FileMode.Open, FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete);
            using var leitor = new StreamReader(fs);
            return leitor.ReadToEnd();
        }
        catch (Exception) { return null; }
    }

    // Aplica a limpeza de privacidade e só grava se sobrou algo.
    private static void Por(Dictionary<string, object> d, string chave, string? valor)
    {
        // A null, blank or user-path value leaves the key absent rather than storing an empty
        // string.
        var sanitizado = Limpar(valor);
        if (sanitizado is not null) d[chave] = sanitizado;
    }

    private static readonly Regex Ipv4 = new(@"\b\d{1,3}(\.\d{1,3}){3}\b", RegexOptions.Compiled);
    // Qualquer caminho de usuário do Windows (qualquer letra de drive), com
    // barra invertida ou /, sem diferenciar maiúsculas.
    private static readonly Regex Pessoal = new(
        @"[A-Za-z]:\\Users\\|\\Users\\|/Users/",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    // O que vai para o arquivo ou para o servidor: troca endereço de rede por
    // x.x.x.x e corta em 200 caracteres. Um texto com caminho de usuário é
    // descartado inteiro (devolve null).
    public static string? Limpar(string? texto)
    {
        // Text that contains a user path is discarded whole. The check runs before trimming, so
        // the path can fall beyond the 200-character cut and still cause the discard.
        if (string.IsNullOrWhiteSpace(texto) || Pessoal.IsMatch(texto)) return null;
        // Newlines become spaces so each entry stays on one line. IP masking happens before the
        // cut, so the 200 limit applies to the masked text.
        var t = Ipv4.Replace(texto.Replace('\r', ' ').Replace('\n', ' ').Trim(), "x.x.x.x");
        return t.Length > 200 ? t[..200] : t;
    }

    // Linha de um login dentro do wtnet.log: "[hh:mm:ss.mmm] [INFO] texto".
    private static readonly Regex Hora = new(@"^\[[^\]]*\]\s*", RegexOptions.Compiled);
    private static readonly Regex Fps = new(@"FPS\s*[:=]?\s*(\d+)", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex Ping = new(@"Ping\s*[:=]?\s*(\d+)\s*ms", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    // Sem nível na linha, palavras de erro de rede/mundo marcam o erro.
    private static readonly Regex Erro = new(
        @"fehler|failed|falhou|error|erro\b|timeout|abgelehnt|nicht erreichbar",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex Nivel = new(@"^\[(INFO|WARN|ERROR)\]\s*", RegexOptions.Compiled);

    // Exceção ou travamento registrado pelo wtnet.
    internal static bool ErroGrave(string e)
    {
        // The prefix check is ordinal and case-sensitive, and it needs the trailing space, so
        // "EXCEPTION" does not match.
        return e.StartsWith("EXC ", StringComparison.Ordinal) || e.StartsWith("HANG ", StringComparison.Ordinal);
    }
}
