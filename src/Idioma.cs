using System.Globalization;

namespace Fenviria.Launcher;

/// <summary>The launcher's texts in Portuguese, Spanish and English.</summary>
public static class Idioma
{
    public static readonly string[] Codigos = ["pt", "es", "en"];

    public static string Atual { get; private set; } = "pt";

    // Each key: its text in pt, es and en, in the order of Codigos.
    private static readonly Dictionary<string, string[]> Textos = new()
    {
        ["already.open"] = ["O launcher já está aberto nesta pasta.", "El launcher ya está abierto en esta carpeta.",
                            "The launcher is already open in this folder."],
    };

    /// <summary>A null or unknown code follows the system's UI language, else Portuguese.</summary>
    public static void Definir(string? code)
    {
        string c = (code ?? "").Trim().ToLowerInvariant();
        if (!Codigos.Contains(c)) c = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
        Atual = Codigos.Contains(c) ? c : "pt";
    }

    /// <summary>An unknown key falls back to Portuguese, then to the key itself.</summary>
    public static string T(string key)
    {
        if (!Textos.TryGetValue(key, out var t)) return key;
        string texto = t[Array.IndexOf(Codigos, Atual)];
        return string.IsNullOrEmpty(texto) ? t[0] : texto;
    }
}
