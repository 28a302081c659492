using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Fenviria.Launcher.Tests;

/// <summary>A temporary folder, deleted at the end of the test.</summary>
public sealed class Pasta : IDisposable
{
    public string Dir { get; } = Directory.CreateTempSubdirectory("wh-").FullName;

    public string this[string rel] => Path.Combine(Dir, rel);

    public string Escrever(string rel, string texto)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(this[rel])!);
        File.WriteAllText(this[rel], texto);
        return this[rel];
    }

    public void Dispose()
    {
        try { Directory.Delete(Dir, true); } catch (IOException) { }
    }
}

/// <summary>The update server of the tests: a signed list and its files, served through ClientUpdater's handler.</summary>
public sealed class ServidorDeLista : HttpMessageHandler
{
    public const string Url = "http://lista.test";
    private readonly RSA _chave = RSA.Create(2048);
    public Dictionary<string, byte[]> Respostas { get; } = new();
    public bool Fora { get; set; }

    public string PublicKey => _chave.ToXmlString(false);

    /// <summary>Publishes a list; <paramref name="listado"/> overrides what the list says of a file's bytes.</summary>
    public void Publicar(string versao, string? min, Dictionary<string, string> arquivos,
                         Dictionary<string, string>? listado = null, RSA? assinante = null)
    {
        var files = arquivos.Select(a =>
        {
            var dados = Encoding.UTF8.GetBytes(listado?.GetValueOrDefault(a.Key) ?? a.Value);
            Respostas["/files/" + a.Key] = Encoding.UTF8.GetBytes(a.Value);
            return new { path = a.Key, size = dados.Length, sha256 = Convert.ToHexString(SHA256.HashData(dados)) };
        }).ToList();
        var raw = JsonSerializer.SerializeToUtf8Bytes(new { version = versao, min_version = min, files });
        Respostas["/manifest.json"] = raw;
        Respostas["/manifest.sig"] = Encoding.ASCII.GetBytes(Convert.ToBase64String(
            (assinante ?? _chave).SignData(raw, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)));
    }

    public ClientUpdater Updater(string dir, bool fullVerify = false, long smallLimit = ClientUpdater.SmallLimit) =>
        new(Url, dir, Path.Combine(dir, NomeLauncher.Atual), null, this, PublicKey)
        { FullVerify = fullVerify, SmallLimitBytes = smallLimit, RetryDelays = [] };

    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage req, CancellationToken ct)
    {
        if (Fora) throw new HttpRequestException("connection refused");
        var caminho = Uri.UnescapeDataString(req.RequestUri!.AbsolutePath);
        return Task.FromResult(Respostas.TryGetValue(caminho, out var b)
            ? new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(b) }
            : new HttpResponseMessage(HttpStatusCode.NotFound));
    }
}
