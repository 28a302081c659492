// Stand-in for the game's account server, to run the launcher against this machine. Not the real
// server: accounts live in memory and are gone when it stops, and it sends no mail (asking to resend
// the confirmation confirms the account at once). It answers the routes that LauncherApi calls and
// listens on the gateway and channel ports, for ServerProbe.
//   dotnet run --project stubs/ContasServidor     (http://localhost:5080, ports 5081 and 5082)
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

var builder = WebApplication.CreateBuilder(args);
builder.WebHost.UseUrls(builder.Configuration["urls"] ?? "http://localhost:5080");
var app = builder.Build();
string pasta = app.Environment.ContentRootPath;
var contas = new ConcurrentDictionary<string, Conta>(StringComparer.OrdinalIgnoreCase);
var emJogo = new ConcurrentDictionary<string, byte>(StringComparer.OrdinalIgnoreCase);
int ultimoId = 0;

foreach (var porta in new[] { app.Configuration.GetValue("GatewayPort", 5081), app.Configuration.GetValue("ChannelPort", 5082) })
    _ = Task.Run(() => Ouvir(porta));

app.MapGet("/api/status", () => new
{
    name = "WolfHunter (local)", online = emJogo.Count, players = contas.Values.Count(c => c.Entrou),
    login = true, broker = true, channel = true, accounts = contas.Count, time = DateTime.UtcNow.ToString("s"),
});

app.MapGet("/api/news", () => Results.Text(
    File.Exists(Path.Combine(pasta, "news.json")) ? File.ReadAllText(Path.Combine(pasta, "news.json")) : "{\"items\":[]}",
    "application/json"));

app.MapGet("/launcher/background.png", () => File.Exists(Path.Combine(pasta, "background.png"))
    ? Results.File(Path.Combine(pasta, "background.png"), "image/png")
    : Results.NotFound());

app.MapPost("/api/register", (Pedido p) =>
{
    if (p.Username is null || !Regex.IsMatch(p.Username, "^[A-Za-z0-9_]{3,16}$"))
        return Falha("Usuário inválido: de 3 a 16 letras, números ou _");
    if ((p.Password ?? "").Length < 6) return Falha("A senha precisa de 6 caracteres ou mais");
    if (!string.Equals(p.Email ?? "", p.Email2 ?? "", StringComparison.OrdinalIgnoreCase))
        return Falha("Os e-mails não conferem");
    bool comEmail = !string.IsNullOrWhiteSpace(p.Email);
    if (comEmail && !Regex.IsMatch(p.Email!, @"^[^@\s]+@[^@\s]+\.[^@\s]+$")) return Falha("E-mail inválido");
    var conta = new Conta(Interlocked.Increment(ref ultimoId), p.Username, Hash(p.Username, p.Password!),
                          p.Country, comEmail ? p.Email : null) { Confirmado = !comEmail };
    if (!contas.TryAdd(p.Username, conta)) return Falha("Esse usuário já existe");
    Console.WriteLine($"register: {conta.Usuario} ({conta.Pais}, invite {p.Invite ?? "-"})");
    return Results.Json(new { ok = true, id = conta.Id, username = conta.Usuario, emailPendente = !conta.Confirmado,
                              emailMascarado = Mascarar(conta.Email), confirmado = conta.Confirmado });
});

app.MapPost("/api/login", (Pedido p) =>
{
    if (Conferir(p) is not { } conta) return Falha("Usuário ou senha incorretos");
    if (!conta.Confirmado)
        return Results.Json(new { ok = false, error = "E-mail não confirmado", emailPendente = true,
                                  emailMascarado = Mascarar(conta.Email) });
    conta.Entrou = true;
    Console.WriteLine($"login: {conta.Usuario} client={(p.Client is { } c ? c.ToString() : "legacy")}");
    return Results.Json(new { ok = true, id = conta.Id, username = conta.Usuario, confirmado = true });
});

app.MapPost("/api/email/reenviar", (Pedido p) =>
{
    if (Conferir(p) is not { } conta) return Falha("Usuário ou senha incorretos");
    if (conta.Confirmado) return Falha("E-mail já confirmado");
    conta.Confirmado = true;   // no mail here: the confirmation is taken as done
    Console.WriteLine($"e-mail: confirmation for {conta.Usuario} to {Mascarar(conta.Email)}, confirmed");
    return Results.Json(new { ok = true, username = conta.Usuario, emailMascarado = Mascarar(conta.Email) });
});

app.MapPost("/api/diag", (Pedido p) =>
{
    if (p.Username is null || !contas.ContainsKey(p.Username)) return Falha("Conta desconhecida");
    if (p.Fase == "abrir") emJogo[p.Username] = 0;
    else if (p.Fase == "fechar") emJogo.TryRemove(p.Username, out _);
    Console.WriteLine($"diag {p.Fase}: {p.Username} {p.Dados}");
    return Results.Json(new { ok = true });
});

app.MapPost("/api/logs", (Pedido p) =>
{
    if (Conferir(p) is not { } conta) return Falha("Usuário ou senha incorretos");
    Directory.CreateDirectory(Path.Combine(pasta, "logs"));
    string arquivo = Path.Combine(pasta, "logs", $"{conta.Usuario}-{DateTime.Now:yyyyMMdd-HHmmss}.json");
    File.WriteAllText(arquivo, JsonSerializer.Serialize(p));
    Console.WriteLine($"logs: {conta.Usuario} -> {arquivo}");
    return Results.Json(new { ok = true });
});

app.Run();

Conta? Conferir(Pedido p) =>
    p.Username is not null && contas.TryGetValue(p.Username, out var c) && c.Senha == Hash(c.Usuario, p.Password ?? "") ? c : null;

static IResult Falha(string erro) => Results.Json(new { ok = false, error = erro });

static string Hash(string usuario, string senha) =>
    Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(usuario.ToLowerInvariant() + "\n" + senha)));

static string? Mascarar(string? email) =>
    email is null ? null : email[0] + "***" + email[email.IndexOf('@')..];

static async Task Ouvir(int porta)
{
    var ouvinte = new TcpListener(IPAddress.Loopback, porta);
    ouvinte.Start();
    while (true) (await ouvinte.AcceptTcpClientAsync()).Dispose();
}

sealed record Pedido(string? Username, string? Password, string? Invite, string? Country, string? Email, string? Email2,
                     string? Fase, JsonElement? Client, JsonElement? Dados, string? Launcher, string? Wtnet, string? WtnetPrev);

sealed record Conta(int Id, string Usuario, string Senha, string? Pais, string? Email)
{
    public bool Confirmado { get; set; }
    public bool Entrou { get; set; }
}
