/*
 * Looks up the launcher's on-screen texts by key, with one array per key holding the texts in the
 * order of Codigos. Definir chooses the current language code, and T uses that code's position in
 * Codigos as an index into each array. Until Definir runs, Atual is "pt", so texts read before it
 * come out in Portuguese. Callers fill placeholders such as {0} and {1} with string.Format.
 */
using System.Globalization;

namespace Fenviria.Launcher;

/// <summary>The launcher's texts in Portuguese, Spanish and English.</summary>
public static class Idioma
{
    /// <summary>
    /// T indexes every text array by a code's position here. A new language has to be added here
    /// and at the same position in every array of Textos.
    /// </summary>
    public static readonly string[] Codigos = ["pt", "es", "en"];

    /// <summary>
    /// Definir is the only place that changes this, and it only ever stores a member of Codigos, so
    /// T's index lookup always finds it.
    /// </summary>
    public static string Atual { get; private set; } = "pt";

    // Each key: its text in pt, es and en, in the order of Codigos.
    private static readonly Dictionary<string, string[]> Textos = new()
    {
        ["already.open"] = ["O launcher já está aberto nesta pasta.", "El launcher ya está abierto en esta carpeta.",
                            "The launcher is already open in this folder."],
        ["status"] = ["{0}: {1} jogadores online", "{0}: {1} jugadores en línea", "{0}: {1} players online"],
        ["status.unknown"] = ["Servidor: status desconhecido", "Servidor: estado desconocido", "Server: status unknown"],
        ["status.ports"] = [" · gateway {0} · canal {1}", " · gateway {0} · canal {1}", " · gateway {0} · channel {1}"],
        ["port.open"] = ["aberto", "abierto", "open"],
        ["port.closed"] = ["fechado", "cerrado", "closed"],
        ["news"] = ["Notícias", "Noticias", "News"],
        ["user"] = ["Usuário", "Usuario", "User name"],
        ["password"] = ["Senha", "Contraseña", "Password"],
        ["remember"] = ["Lembrar senha", "Recordar contraseña", "Remember password"],
        ["play"] = ["Jogar", "Jugar", "Play"],
        ["login.empty"] = ["Digite usuário e senha.", "Escribe usuario y contraseña.", "Type your user name and password."],
        ["login.wait"] = ["Entrando...", "Entrando...", "Logging in..."],
        ["email.pending"] = ["Confirme seu e-mail: a confirmação foi enviada para {0}.",
                             "Confirma tu correo: la confirmación fue enviada a {0}.",
                             "Confirm your e-mail: the confirmation went to {0}."],
        ["email.resend"] = ["Reenviar e-mail", "Reenviar correo", "Resend e-mail"],
        ["email.resent"] = ["E-mail de confirmação reenviado.", "Correo de confirmación reenviado.",
                            "Confirmation e-mail sent again."],
        ["update.checking"] = ["Verificando atualização...", "Buscando actualización...", "Checking for updates..."],
        ["play.running"] = ["Jogo aberto.", "Juego abierto.", "Game running."],
        ["play.failed"] = ["Não foi possível abrir o jogo: {0}", "No se pudo abrir el juego: {0}", "The game could not start: {0}"],
        ["register"] = ["Criar conta", "Crear cuenta", "Create account"],
        ["register.send"] = ["Cadastrar", "Registrarse", "Register"],
        ["register.ok"] = ["Conta criada.", "Cuenta creada.", "Account created."],
        ["back"] = ["Voltar", "Volver", "Back"],
        ["invite"] = ["Convite", "Invitación", "Invite"],
        ["country"] = ["País", "País", "Country"],
        ["email"] = ["E-mail", "Correo", "E-mail"],
        ["email2"] = ["Repita o e-mail", "Repite el correo", "E-mail again"],
        ["logs.send"] = ["Enviar logs", "Enviar registros", "Send logs"],
        ["logs.empty"] = ["Não há logs para enviar.", "No hay registros para enviar.", "There are no logs to send."],
        ["logs.sent"] = ["Logs enviados.", "Registros enviados.", "Logs sent."],
        ["window"] = ["Modo janela", "Modo ventana", "Window mode"],
        ["preset"] = ["Gráficos", "Gráficos", "Graphics"],
        ["preset.auto"] = ["Automático", "Automático", "Automatic"],
        ["preset.done"] = ["Gráficos {0} em {1}x{2}.", "Gráficos {0} en {1}x{2}.", "Graphics {0} at {1}x{2}."],
        ["preset.failed"] = ["Gráficos não aplicados: {0}", "Gráficos no aplicados: {0}", "Graphics not applied: {0}"],
        ["language"] = ["Idioma", "Idioma", "Language"],
    };

    /// <summary>A null or unknown code follows the system's UI language, else Portuguese.</summary>
    public static void Definir(string? code)
    {
        // Trimming and lower-casing make " EN " match "en". A null code becomes "", which is not
        // in Codigos, so it drops through to the system language.
        string c = (code ?? "").Trim().ToLowerInvariant();
        // Example: code "fr" on a Spanish-language system is not in the list, so c becomes "es",
        // the system's two-letter language name.
        if (!Codigos.Contains(c)) c = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
        // A system language outside the list, such as "de", still fails this check and ends as
        // "pt".
        Atual = Codigos.Contains(c) ? c : "pt";
    }

    /// <summary>An unknown key falls back to Portuguese, then to the key itself.</summary>
    public static string T(string key)
    {
        // A key missing from Textos is returned as it is, so a missing entry shows its key, such
        // as "news", instead of throwing.
        if (!Textos.TryGetValue(key, out var t)) return key;
        // Atual always holds a member of Codigos, so IndexOf never gives -1 here. With "es" it
        // gives 1, the middle entry of each three-entry array.
        string texto = t[Array.IndexOf(Codigos, Atual)];
        // A null or empty entry for the current language falls back to index 0, the Portuguese
        // text.
        return string.IsNullOrEmpty(texto) ? t[0] : texto;
    }
}
