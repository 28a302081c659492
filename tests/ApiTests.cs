/*
 * Runs LauncherApi against a live ServidorLocal. The tests check how status, news and background
 * replies are parsed, what the login, register and resend bodies contain, how an unreachable
 * server is reported, and how ServerProbe tells an open port from a closed one.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.Json;

namespace Fenviria.Launcher.Tests;

public class ApiTests
{
    /// <summary>
    /// Uses the latest request on that path, so after repeated calls the newest body is checked. It
    /// throws if no request was made.
    /// </summary>
    private static JsonElement Corpo(ServidorLocal s, string caminho) =>
        JsonDocument.Parse(s.Pedidos.Last(p => p.Caminho == caminho).Corpo).RootElement;

    [Fact]
    public async Task StatusNewsAndBackground_FromTheAccountServer()
    {
        using var s = new ServidorLocal();
        s.Json("/api/status", """{"name":"Lobo","online":3,"players":12,"login":true,"broker":true,"channel":false,"accounts":40,"time":"t"}""");
        s.Json("/api/news", """{"items":[{"date":"2026-12-01","title":"Oi","text":"Novidade"}]}""");
        // This base URL ends with a slash and the login test's does not, so both forms must
        // resolve to the same endpoints.
        var api = new LauncherApi(s.Url + "/");

        Assert.Equal(new ServerStatus("Lobo", 3, 12, true, true, false, 40, "t"), await api.StatusAsync());
        Assert.Equal(new NewsItem("2026-12-01", "Oi", "Novidade"), Assert.Single((await api.NewsAsync())!.Items));
        // No reply is set for the image yet, so the server answers 404 and the API returns null.
        Assert.Null(await api.BackgroundAsync());
        s.Respostas["/launcher/background.png"] = ("image/png", [137, 80, 78, 71]);
        Assert.Equal([137, 80, 78, 71], await api.BackgroundAsync());
        // A body that is not JSON yields null rather than an exception.
        s.Json("/api/status", "<html>");
        Assert.Null(await api.StatusAsync());
    }

    [Fact]
    public async Task Login_WithTheAttestationAndEmailPending()
    {
        using var s = new ServidorLocal();
        s.Json("/api/login", """{"ok":true,"id":7,"username":"ana"}""");
        var api = new LauncherApi(s.Url);

        ApiResult r = await api.LoginAsync("ana", "s3nha", new ClientAttestation("1.2.0", "1.0.0", true, 2, "abc123", "LOCAL"));

        Assert.Equal((true, 7, false), (r.Ok, r.Id, r.EmailPendente));
        var corpo = Corpo(s, "/api/login");
        Assert.Equal("s3nha", corpo.GetProperty("password").GetString());
        Assert.Equal("""{"version":"1.2.0","launcher":"1.0.0","verified":true,"repaired":2,"dll":"abc123","ambiente":"LOCAL"}""",
            corpo.GetProperty("client").GetRawText());
        await api.LoginAsync("ana", "s3nha");
        // Without an attestation the "client" property is left out of the body entirely, not sent
        // as null.
        Assert.False(Corpo(s, "/api/login").TryGetProperty("client", out _));

        s.Json("/api/login", """{"ok":false,"error":"E-mail não confirmado","emailPendente":true,"emailMascarado":"a***@x.com"}""");
        r = await api.LoginAsync("ana", "s3nha");
        Assert.Equal((false, true, "a***@x.com"), (r.Ok, r.EmailPendente, r.EmailMascarado));
        s.Json("/api/email/reenviar", """{"ok":true}""");
        Assert.True((await api.ResendEmailAsync("ana", "s3nha")).Ok);
        Assert.Equal("ana", Corpo(s, "/api/email/reenviar").GetProperty("username").GetString());
    }

    [Fact]
    public async Task ServerOutOfReach_IsOfflineAndUnknown()
    {
        string url;
        // The server is disposed straight away, so the URL points at a port nothing listens on.
        using (var s = new ServidorLocal()) url = s.Url;
        var api = new LauncherApi(url);

        ApiResult r = await api.LoginAsync("ana", "s3nha");

        Assert.Equal((false, true, "Servidor de contas fora do alcance"), (r.Ok, r.Offline, r.Error));
        Assert.Null(await api.StatusAsync());
        Assert.Null(await api.NewsAsync());
    }

    [Fact]
    public async Task ServerProbe_TellsAnOpenPortFromAClosedOne()
    {
        var aberta = new TcpListener(IPAddress.Loopback, 0);
        aberta.Start();
        // Binding and then stopping the second listener leaves a port number known to be closed.
        var fechada = new TcpListener(IPAddress.Loopback, 0);
        fechada.Start();
        int portaFechada = ((IPEndPoint)fechada.LocalEndpoint).Port;
        fechada.Stop();

        // The result tuple follows the order of the port arguments: open first, closed second.
        Assert.Equal((true, false), await ServerProbe.CheckAsync("127.0.0.1", ((IPEndPoint)aberta.LocalEndpoint).Port, portaFechada));
        aberta.Stop();
    }
}
