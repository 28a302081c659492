/*
 * Shared test fixtures. Pasta gives each test a throwaway folder. ServidorDeLista answers
 * ClientUpdater's HTTP calls in memory from a signed manifest plus file bodies. ServidorLocal is a
 * real loopback HTTP server that records every request and replies from a path table. Xfs builds
 * config.xfs bytes in the layout ConfigPadrao reads. Inicio points XDG_CONFIG_HOME at a new temp
 * folder when the assembly loads, before any test runs.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Fenviria.Launcher.Tests;

/// <summary>A temporary folder, deleted at the end of the test.</summary>
public sealed class Pasta : IDisposable
{
    /// <summary>
    /// Created once per instance under the system temp folder with a "wh-" prefix, so every Pasta
    /// has its own folder.
    /// </summary>
    public string Dir { get; } = Directory.CreateTempSubdirectory("wh-").FullName;

    /// <summary>
    /// Only joins the relative path onto Dir. Nothing is created, so callers writing nested paths
    /// directly must make the folders themselves.
    /// </summary>
    public string this[string rel] => Path.Combine(Dir, rel);

    public string Escrever(string rel, string texto)
    {
        // Parent folders are created first, so nested names such as Profiles/Player.txt work
        // without setup.
        Directory.CreateDirectory(Path.GetDirectoryName(this[rel])!);
        File.WriteAllText(this[rel], texto);
        return this[rel];
    }

    public void Dispose()
    {
        // An IOException, for example from a file still held open, is swallowed so cleanup cannot
        // fail a test. Other exceptions still propagate.
        try { Directory.Delete(Dir, true); } catch (IOException) { }
    }
}

/// <summary>The update server of the tests: a signed list and its files, served through ClientUpdater's handler.</summary>
public sealed class ServidorDeLista : HttpMessageHandler
{
    public const string Url = "http://lista.test";
    /// <summary>
    /// Each server gets a fresh 2048-bit key. Only its public half leaves through PublicKey, which
    /// Updater hands to ClientUpdater.
    /// </summary>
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
            // The size and hash in the manifest come from listado's text when it names this path,
            // but the served bytes are always a.Value. For example, serving "abc" while listing
            // "abcd" announces size 4 with a hash that the download will not match.
            var dados = Encoding.UTF8.GetBytes(listado?.GetValueOrDefault(a.Key) ?? a.Value);
            Respostas["/files/" + a.Key] = Encoding.UTF8.GetBytes(a.Value);
            return new { path = a.Key, size = dados.Length, sha256 = Convert.ToHexString(SHA256.HashData(dados)) };
        }).ToList();
        // A null min serializes as "min_version": null rather than being left out.
        var raw = JsonSerializer.SerializeToUtf8Bytes(new { version = versao, min_version = min, files });
        Respostas["/manifest.json"] = raw;
        // The signature covers the exact raw manifest bytes and is served as base64 text. Passing
        // another key as assinante yields a signature that fails against PublicKey.
        Respostas["/manifest.sig"] = Encoding.ASCII.GetBytes(Convert.ToBase64String(
            (assinante ?? _chave).SignData(raw, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)));
    }

    /// <summary>
    /// The handler is this object, so no socket is opened. RetryDelays is empty so retries happen
    /// without waiting. The launcher path is dir joined with NomeLauncher.Atual.
    /// </summary>
    public ClientUpdater Updater(string dir, bool fullVerify = false, long smallLimit = ClientUpdater.SmallLimit) =>
        new(Url, dir, Path.Combine(dir, NomeLauncher.Atual), null, this, PublicKey)
        { FullVerify = fullVerify, SmallLimitBytes = smallLimit, RetryDelays = [] };

    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage req, CancellationToken ct)
    {
        // Throwing HttpRequestException matches what HttpClient raises when the host refuses the
        // connection.
        if (Fora) throw new HttpRequestException("connection refused");
        // The path is unescaped so requests for names with spaces or encoded characters match the
        // raw "/files/" keys set by Publicar.
        var caminho = Uri.UnescapeDataString(req.RequestUri!.AbsolutePath);
        return Task.FromResult(Respostas.TryGetValue(caminho, out var b)
            ? new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(b) }
            : new HttpResponseMessage(HttpStatusCode.NotFound));
    }
}

/// <summary>The account server of the tests: a loopback HttpListener that records each request and answers
/// with the reply set for its path (404 when none).</summary>
public sealed class ServidorLocal : IDisposable
{
    private readonly HttpListener _ouvinte = new();
    public Dictionary<string, (string Tipo, byte[] Corpo)> Respostas { get; } = new();
    public List<(string Caminho, string Corpo)> Pedidos { get; } = new();
    public string Url { get; }

    public ServidorLocal()
    {
        // Binding a TcpListener to port 0 makes the OS pick a free port. It is read and released
        // so HttpListener can claim the same number.
        var livre = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
        livre.Start();
        Url = $"http://127.0.0.1:{((IPEndPoint)livre.LocalEndpoint).Port}";
        livre.Stop();
        _ouvinte.Prefixes.Add(Url + "/");
        _ouvinte.Start();
        // The accept loop runs in the background; the constructor returns once the listener is
        // started.
        _ = Task.Run(Atender);
    }

    public void Json(string caminho, string json) => Respostas[caminho] = ("application/json", Encoding.UTF8.GetBytes(json));

    private async Task Atender()
    {
        while (_ouvinte.IsListening)
        {
            HttpListenerContext c;
            // GetContextAsync throws once Dispose closes the listener, which ends the loop.
            try { c = await _ouvinte.GetContextAsync(); } catch (Exception) { return; }
            var caminho = c.Request.Url!.AbsolutePath;
            // The lock guards the list, since this background loop appends while the test thread
            // reads Pedidos. The body is read in full before any reply.
            lock (Pedidos) Pedidos.Add((caminho, new StreamReader(c.Request.InputStream).ReadToEnd()));
            // The reply is looked up per request, so a test may change Respostas between calls and
            // the next call sees the change.
            if (Respostas.TryGetValue(caminho, out var r))
            {
                c.Response.ContentType = r.Tipo;
                c.Response.OutputStream.Write(r.Corpo);
            }
            else c.Response.StatusCode = 404;
            // Closing the response sends it. Without this the client would wait for the rest of
            // the reply.
            c.Response.Close();
        }
    }

    public void Dispose() => _ouvinte.Close();
}

/// <summary>config.xfs test data: a Root folder with autoexec.cfg and display.cfg, in the format
/// ConfigPadrao.XfsLer reads (stored pieces, a zlib directory, no header).</summary>
public static class Xfs
{
    public const string Teclas = "rangebind \"##keyboard\" \"Forward\" \"w\"\nrangebind \"##keyboard\" \"Backward\" \"s\"\n"
        + "rangebind \"##keyboard\" \"StrafeLeft\" \"a\"\nrangebind \"##keyboard\" \"StrafeRight\" \"d\"\n";

    public static string Tela(int w, int h, string nivel = "1") =>
        $"\"screenwidth\" \"{w}\"\n\"screenheight\" \"{h}\"\n\"PerformanceLevel\" \"{nivel}\"\n\"ShadowDetail\" \"1\"\n";

    /// <summary>
    /// Layout: four bytes later patched with the trailer offset, then each file as a 3-byte value
    /// (0x400000 OR the length), two zero bytes and the raw Latin-1 text. The trailer follows: a
    /// zero byte, the 24-bit raw directory length, the 24-bit compressed length and the zlib
    /// directory.
    /// </summary>
    public static byte[] Criar(string autoexec, string display)
    {
        var saida = new MemoryStream();
        saida.Write(new byte[4]);
        var dir = new BinaryWriter(new MemoryStream());
        // Each directory record holds a child count, a one-byte length plus Latin-1 name, the
        // piece offset, two zero bytes, the size written twice and a type byte (0 for the Root
        // folder, 1 for the files). Names over 255 characters would get a wrong length byte.
        void Registro(int filhos, string nome, long off, int tamanho, byte tipo)
        {
            dir.Write((uint)filhos);
            dir.Write((byte)nome.Length);
            dir.Write(Encoding.Latin1.GetBytes(nome));
            dir.Write((uint)off);
            dir.Write((ushort)0);
            dir.Write((uint)tamanho);
            dir.Write((uint)tamanho);
            dir.Write(tipo);
        }
        // Root declares two children, which are the two file records written next.
        Registro(2, "Root", 0, 0, 0);
        foreach (var (nome, texto) in new[] { ("autoexec.cfg", autoexec), ("display.cfg", display) })
        {
            var dados = Encoding.Latin1.GetBytes(texto);
            // off points at the piece header, not at the text after it.
            long off = saida.Position;
            U24(saida, 0x400000 | dados.Length);
            saida.Write(new byte[2]);
            saida.Write(dados);
            Registro(0, nome, off, dados.Length, 1);
        }
        var cru = ((MemoryStream)dir.BaseStream).ToArray();
        var z = new MemoryStream();
        // leaveOpen keeps z usable after the zlib stream is disposed, and disposing it is what
        // flushes the compressed bytes into z.
        using (var zs = new System.IO.Compression.ZLibStream(z, System.IO.Compression.CompressionLevel.Optimal, true)) zs.Write(cru);
        int trailer = (int)saida.Position;
        saida.WriteByte(0);
        U24(saida, cru.Length);
        U24(saida, (int)z.Length);
        saida.Write(z.ToArray());
        var b = saida.ToArray();
        // Example: a 10-byte autoexec and a 20-byte display put pieces at 4 and 19, so the trailer
        // starts at 4+5+10+5+20 = 44, and 44 goes into the first four bytes.
        BitConverter.GetBytes((uint)trailer).CopyTo(b, 0);
        return b;
    }

    /// <summary>
    /// Writes the low 24 bits in little-endian order; higher bits are dropped, so values of 16 MiB
    /// or more would wrap.
    /// </summary>
    private static void U24(Stream s, int v)
    {
        s.WriteByte((byte)v);
        s.WriteByte((byte)(v >> 8));
        s.WriteByte((byte)(v >> 16));
    }
}

internal static class Inicio
{
    // The user folder (Paths.UserDir) of the tests is a temporary one, not the home of whoever runs them.
    [System.Runtime.CompilerServices.ModuleInitializer]
    internal static void PastaDoUsuario() =>
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateTempSubdirectory("wh-config-").FullName);
}
