using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System;
using System.Collections.Generic;

namespace Fenviria.Launcher;

// Monta o pacote de envio de logs: nunca falha e avisa se ficou vazio.
//
// Cada log entra com no máximo os últimos 200 K caracteres. A limpeza troca
// endereços IPv4 por x.x.x.x e o nome da pasta do usuário do Windows por "_"
// (vira "C:\Users\_\..."); o resto do texto segue como está.
public static class EnvioLogs
{
    /// <summary>
    /// 204800 is 200 × 1024 characters.
    /// </summary>
    public const int Max = 204800;

    private static readonly Regex Ipv4 = new(@"\b\d{1,3}(\.\d{1,3}){3}\b", RegexOptions.Compiled);
    // Pasta de perfil de usuário em qualquer drive.
    private static readonly Regex PastaUsuario = new(
        @"([A-Za-z]:[\\/]+Users[\\/]+)[^\\/\r\n""]+",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    // Fica com a cauda de Max caracteres, troca IPs por x.x.x.x e o nome da
    // pasta do usuário do Windows por "_". Vazio ou null vira "".
    public static string Limpar(string? texto)
    {
        if (string.IsNullOrEmpty(texto)) return "";
        // Only the tail is kept. For a 300000-character text, the result is its last 204800
        // characters.
        var t = texto.Length <= Max ? texto : texto[^Max..];
        // $1 keeps the drive and the Users segment, so only the folder name becomes "_". This
        // function never returns null, only "" for null or empty input.
        return PastaUsuario.Replace(Ipv4.Replace(t, "x.x.x.x"), "$1_");
    }

    // clientDir é a pasta do cliente do jogo, de onde saem o wtnet.log e o
    // wtnet.prev.log; launcherLog é o arquivo de log do próprio launcher.
    public static Pacote Montar(string clientDir, string? launcherLog, Dictionary<string, object> dados) => new(
        Launcher: Limpar(Ler(launcherLog)),
        Wtnet: Limpar(Ler(Path.Combine(clientDir, "wtnet.log"))),
        WtnetPrev: Limpar(Ler(Path.Combine(clientDir, "wtnet.prev.log"))),
        dados);

    private static string? Ler(string? arquivo)
    {
        try
        {
            if (arquivo is null || !File.Exists(arquivo)) return null;
            using var fs = new FileStream(arquivo, FileMode.Open, FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete);

            // At most the last 409600 bytes, twice Max, are read. Limpar then cuts the decoded
            // text to Max characters.
            if (fs.Length > 409600L)
                fs.Seek(-409600L, SeekOrigin.End);

            using var leitor = new StreamReader(fs, Encoding.UTF8);
            return leitor.ReadToEnd();
        }
        catch (Exception) { return null; }
    }

    // O pacote montado: texto dos logs e os dados do diagnóstico.
    // Vazio = nada útil para entregar (os três vieram vazios).
    public sealed record Pacote(string Launcher, string Wtnet, string WtnetPrev,
        Dictionary<string, object> Dados)
    {
        /// <summary>
        /// Vazio is true only when all three texts are empty. Missing or unreadable files produce
        /// "", so they count as empty.
        /// </summary>
        public bool Vazio => Launcher.Length == 0 && Wtnet.Length == 0 && WtnetPrev.Length == 0;
    }
}
