using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace Fenviria.Launcher;

/// <summary>
/// A chave "janela" da seção [lobby] no arquivo de configuração do client,
/// para subir o client em janela.
/// </summary>
public static class LobbyJanela
{
    /// <summary>Arquivo da pasta do client com a seção [lobby].</summary>
    public const string Arquivo = "wtlocal.ini";

    /// <summary>Se a chave está ligada no arquivo da pasta do client.</summary>
    public static bool Ligado(string clientDir)
    {
        var p = Path.Combine(clientDir, Arquivo);
        // Latin1 maps every byte to one char, so reading and writing back leaves non-ASCII bytes
        // intact.
        return File.Exists(p) && LigadoNoTexto(File.ReadAllText(p, Encoding.Latin1));
    }

    /// <summary>Lê a chave da seção [lobby].  Aceita ESPAÇO dos dois lados do
    /// sinal (`janela = 1`).</summary>
    public static bool LigadoNoTexto(string texto)
    {
        bool noLobby = false;
        foreach (string linha in texto.Split('\n'))
        {
            // Trim also drops the '\r' left by splitting CRLF text on '\n'.
            string l = linha.Trim();
            if (l.StartsWith('['))
                noLobby = l.Equals("[lobby]", StringComparison.OrdinalIgnoreCase);
            else if (noLobby && Regex.Match(l, @"^janela\s*=\s*(-?\d+)", RegexOptions.IgnoreCase) is var m && m.Success)
                return int.Parse(m.Groups[1].Value) != 0;
        }
        return false;
    }

    /// <summary>Põe (ou tira) a chave no arquivo da pasta do client.</summary>
    public static void Gravar(string clientDir, bool janela)
    {
        string p = Path.Combine(clientDir, Arquivo);
        string texto = File.Exists(p) ? File.ReadAllText(p, Encoding.Latin1) : "";
        File.WriteAllText(p, Trocar(texto, janela), Encoding.Latin1);
    }

    /// <summary>Edita só o valor da chave, no texto:  comentário, linha em
    /// branco, seção e as outras linhas sobrevivem.</summary>
    public static string Trocar(string texto, bool janela)
    {
        // The file keeps its line ending: CRLF if any appears, otherwise LF.
        string nl = texto.Contains("\r\n") ? "\r\n" : "\n";
        var linhas = texto.Length == 0
            ? new List<string>()
            : texto.Replace("\r\n", "\n").Split('\n').ToList();
        // Um único '\n' final NÃO é uma linha nova (e ele volta como parte do
        // último join): sem isto cada gravação acumularia um separador a mais.
        if (linhas.Count > 0 && linhas[^1].Length == 0) linhas.RemoveAt(linhas.Count - 1);
        string valor = $"janela={(janela ? 1 : 0)}";

        int iSecao = linhas.FindIndex(l => l.Trim().Equals("[lobby]", StringComparison.OrdinalIgnoreCase));
        if (iSecao < 0)
        {
            // Sem a seção: acrescenta-a no fim, separada por uma linha em branco.
            if (linhas.Count > 0 && linhas[^1].Trim().Length > 0) linhas.Add("");
            linhas.Add("[lobby]");
            linhas.Add(valor);
        }
        else
        {
            // The section ends at the next line starting with '[' or at end of file.
            int fim = linhas.FindIndex(iSecao + 1, l => l.TrimStart().StartsWith('['));
            if (fim < 0) fim = linhas.Count;
            bool feita = false;
            for (int i = iSecao + 1; i < fim; i++)
            {
                if (Regex.IsMatch(linhas[i].Trim(), @"^janela\s*=", RegexOptions.IgnoreCase))
                {
                    // i-- and fim-- keep the loop on the line that shifted into slot i and on the
                    // new section end.
                    if (feita) { linhas.RemoveAt(i--); fim--; } // 2ª ocorrência: removida
                    else { linhas[i] = valor; feita = true; }
                }
            }
            // Inserted right under the header so the key is inside the section even if no other
            // lines follow.
            if (!feita) linhas.Insert(iSecao + 1, valor);
        }
        // Always ends with one newline; e.g. "[lobby]\njanela=0\n" with true becomes
        // "[lobby]\njanela=1\n".
        return string.Join(nl, linhas) + nl;
    }
}
