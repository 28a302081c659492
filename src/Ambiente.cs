using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;

namespace Fenviria.Launcher;

// teste local ou servidor oficial?
// Puro: sem Steam, processo nem rede.
public static class Ambiente
{
    // host local: literal de loopback ou rede privada (RFC1918,
    // 169.254/16). Decide so pelo texto do host, sem rede. Endereco publico - incluido o
    // da Fenviria - devolve false.
    public static bool EhLocal(string? host)
    {
        // Null and blank count as local, the same as "localhost", so a config with no ServerHost
        // is labelled LOCAL.
        var h = (host ?? "").Trim();
        if (h.Length == 0 || h.Equals("localhost", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // Only literal addresses are classified; a host name is never resolved here, so a name
        // that points at a private network still reads as public.
        if (!IPAddress.TryParse(h, out IPAddress? ip))
        {
            return false;                                        // nome de host, nao literal
        }
        if (IPAddress.IsLoopback(ip))
        {
            return true;
        }
        if (ip.AddressFamily == AddressFamily.InterNetwork)
        {
            byte[] b = ip.GetAddressBytes();
            if (b[0] == 10 || (b[0] == 172 && b[1] >= 16 && b[1] <= 31) || (b[0] == 192 && b[1] == 168))
            {
                return true;                                        // 10/8, 172.16/12, 192.168/16
            }
            return b[0] == 169 && b[1] == 254;                      // link-local
        }
        // IPv6 has only link-local (fe80::/10) and site-local (fec0::/10) as private; unique-local
        // fd00::/8 is not counted.
        return ip.IsIPv6LinkLocal || ip.IsIPv6SiteLocal;
    }

    // ONLINE | LOCAL - o rotulo do teste: diferencia a conta de teste da oficial.
    public static string Codigo(string? host) => EhLocal(host) ? "LOCAL" : "ONLINE";

    // rotulo do painel principal. No aparelho oficial nao acrescenta nada; no de
    // teste diz onde se esta (a pasta do jogo) e qual caminho de versao seguira.
    public static string Rotulo(string? host, string? versao, string pasta)
    {
        var v = string.IsNullOrEmpty(versao) ? "sem versão" : versao;
        return EhLocal(host) ? $"TESTE LOCAL · {v} · {pasta}" : $"ONLINE · {v}";
    }

    // host para colar em terceiro ou por print: um literal de rede revela
    // a rede interna (192.168.x.x), entao oculta-se o final. Nome de dominio
    // mostra so o comeco.
    public static string Mascarar(string? host)
    {
        var h = (host ?? "").Trim();
        if (h.Length == 0)
        {
            return "(vazio)";
        }
        if (IPAddress.TryParse(h, out IPAddress? ip))
        {
            if (IPAddress.IsLoopback(ip))
            {
                return h;
            }
            string s = ip.ToString();
            int corte = s.IndexOfAny(['.', ':']);
            return corte <= 0 ? "x" : s[..corte] + s[corte] + "x";
        }
        // Host names of three characters or fewer are hidden whole, because their prefix would be
        // the whole name.
        return h.Length <= 3 ? "x" : h[..3] + "...";
    }

    // Le o cache de integrity.json sem rede; arquivo ausente ou divergente em
    // tamanho/mtime = sem prova (null).
    public static string? ShaDoCache(string clientDir, string rel)
    {
        try
        {
            var arq = new FileInfo(Path.Combine(clientDir, rel));
            if (!arq.Exists)
            {
                return null;
            }
            // Every read parses the whole integrity.json, which is fine for the few calls made
            // when the log line is built.
            string json = File.ReadAllText(Path.Combine(clientDir, "launcher", "integrity.json"));
            using JsonDocument doc = JsonDocument.Parse(json);
            foreach (JsonProperty p in doc.RootElement.EnumerateObject())
            {
                // Keys are compared without regard to case, the way Windows paths are, and the
                // first match decides.
                if (!string.Equals(p.Name, rel, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                // The stored hash counts only while Size and Mtime (UTC ticks) both match the
                // file; any later edit makes it null rather than a stale hash. It is cut to 12
                // lowercase hex digits to match ShaCurto.
                return p.Value.GetProperty("Size").GetInt64() == arq.Length
                    && p.Value.GetProperty("Mtime").GetInt64() == arq.LastWriteTimeUtc.Ticks
                    ? p.Value.GetProperty("Sha256").GetString()?[..12].ToLowerInvariant()
                    : null;
            }
        }
        catch (Exception)
        {
            // versao sem integrity.json, ou cache ilegivel:
            // some do rotulo em vez de derrubar o launcher/teste por cache.
        }
        return null;
    }

    // hash do arquivo que ESTA no disco (nao o do cache).
    public static string? ShaCurto(string arquivo)
    {
        try
        {
            using FileStream fs = File.OpenRead(arquivo);
            // Reads the whole file on every call; the 12-hex prefix is only a label for the log,
            // not a check.
            return Convert.ToHexString(SHA256.HashData(fs))[..12].ToLowerInvariant();
        }
        catch (Exception)
        {
            return null;                                 // sumido/travado: no log diz "missing", nao derruba o teste
        }
    }

    // linha de abertura do log: ambiente, pasta, versao, launcher, servidor mascarado e hashes.
    public static string LinhaLog(string? host, string clientDir, string? versao, string? launcher) =>
        $"ENV={Codigo(host)} folder={clientDir} version={(string.IsNullOrEmpty(versao) ? "-" : versao)} launcher={launcher} "
        + $"server={Mascarar(host)} wolf.xfs={ShaDoCache(clientDir, "wolf.xfs") ?? "not-checked"} "
        + $"steam_api.dll={ShaCurto(Path.Combine(clientDir, "steam_api.dll")) ?? "missing"}";

    // primeira linha do version.txt da pasta do jogo; sem arquivo = null.
    public static string? VersaoLocal(string clientDir)
    {
        try
        {
            string arq = Path.Combine(clientDir, "version.txt");
            // An empty version.txt gives "" rather than null, so callers treat it as present but
            // blank.
            return File.Exists(arq) ? (File.ReadLines(arq).FirstOrDefault() ?? "").Trim() : null;
        }
        catch (IOException)
        {
            return null;
        }
    }
}
