using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Fenviria.Launcher;

/// <summary>
/// Keeps the client folder in sync with the update server.
///
/// The update server serves a manifest.json holding every file's size and SHA-256 and a
/// manifest.sig with that list signed by a private RSA key. The public key ships inside the
/// launcher, so a list that does not carry the official signature is refused.
///
/// Files the launcher must not touch in this process are skipped (NomeLauncher.IgnorarNaLista).
/// The running executable itself, when listed, is renamed to ".old" and replaced, and the
/// result asks for a restart. Every other file is verified and repaired in this same run.
/// </summary>
public sealed class ClientUpdater
{
    /// <summary>Public key the signature of the server's list is checked against.</summary>
    public const string OfficialPublicKey = "<RSAKeyValue><Modulus>pwDsxc1164hKD6WxYgT4qxIp0Jg+A3hIU+TnYh3i+LaZOfjUYKSDMmZ8LGBYI3+L1cfB6T6xuWb+VM1lvtvVXEu+bAdQ77sLWVfETSRQqsaFe0OJWgMfzrqP/s+GmdOO4Htk+E3xpufbpa8tHueAIZmxX+ABf9EZOnOV9tMqNtQYShCS4J2gpb3JqXKZ5w4bzNMyqnZivi+PUmoLzRFyPIo8vKbNoN9XDYZJFtwyKl/09a4QjxSLxYebwDdjXQpQhNSsKXvUh5bwRe99ME1DIDzp1KAWiyAYAEh7GRNiEPy9VI8LWenCsRsUarcajSdFOS2P/1dtaDRzRodCyUSfFItTJXpt1LSQReWZK8y4aLXH/S/JXeTFqNTxkV9M8Fv36OKPW/oc8BYD12Ojdb0OWmFB4lfs8hTP6nVJV9JlqdFSVYmnWS5pcTxoH++yWGaAJ6Xl5QU4nYvJ8Y1HkBu3akZmCW3Fzlc+nUrXS0jTTM3hG/tN4DJx3/xakaovB+nR</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";

    /// <summary>
    /// First line of this file is read and trimmed as the installed version; ResolveInside refuses
    /// any listed path that would land on it at the client root, so only a finished run rewrites
    /// it.
    /// </summary>
    public const string VersionFileName = "version.txt";

    // Small files are hashed on every run to decide whether they need repair.
    public const long SmallLimit = 64L << 20;

    public const string CacheFileName = @"launcher\integrity.json";

    private static readonly Regex SafePath = new(@"^[A-Za-z0-9_./ ()+-]+$", RegexOptions.Compiled);
    private static readonly Regex DotDot = new(@"(^|/)\.\.?(/|$)", RegexOptions.Compiled);

    private readonly string _base, _root, _selfPath, _publicKey;
    private readonly HttpClient _http;
    private readonly Action<string> _say;
    private readonly TimeSpan _stall;
    public long SmallLimitBytes { get; init; } = SmallLimit;
    public TimeSpan[] RetryDelays { get; init; } =
        [TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(10),
         TimeSpan.FromSeconds(20), TimeSpan.FromSeconds(30)];

    public ClientUpdater(string baseUrl, string clientDir, string selfPath,
        Action<string>? progress = null, HttpMessageHandler? handler = null,
        string? publicKeyXml = null, TimeSpan? stallTimeout = null)
    {
        _base = baseUrl.TrimEnd('/');
        // The trailing separator makes every prefix check in ResolveInside match whole folder
        // names only.
        _root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(clientDir)) + Path.DirectorySeparatorChar;
        _selfPath = selfPath is null ? null : Path.GetFullPath(selfPath);
        _publicKey = publicKeyXml ?? OfficialPublicKey;
        _say = progress ?? (_ => { });
        _stall = stallTimeout ?? TimeSpan.FromSeconds(30);
        // A supplied handler is not disposed with the client, so the caller keeps owning it.
        _http = handler is null ? new HttpClient() : new HttpClient(handler, disposeHandler: false);
        // An infinite client timeout lets large files take as long as they need; SendAsync and
        // each read in DownloadAsync set their own limits.
        _http.Timeout = Timeout.InfiniteTimeSpan;             // sends the whole request; each read has its own deadline
        _http.DefaultRequestHeaders.UserAgent.ParseAdd("FenviriaRebootUpdater/1.0");
    }

    public string VersionFile => Path.Combine(_root, VersionFileName);

    /// <summary>Address the server's list says the installer should use, already checked by the signature.</summary>
    public string? SignedApiUrl { get; private set; }

    /// <summary>The server's list asks for the shortcuts to be renamed, already checked by the signature.</summary>
    public bool SignedRenameShortcuts { get; private set; }

    /// <summary>
    /// The address reduced to its origin, the only part that is ever stored or used as a base:
    /// no path, no query, no user information. Anything else refused, including a relative
    /// address, a javascript: scheme and any unknown scheme.
    /// </summary>
    public static string? HttpsOrigin(string? url)
    {
        if (!Uri.TryCreate(url?.Trim(), UriKind.Absolute, out var u) || u.Scheme != Uri.UriSchemeHttps) return null;
        // Any path other than "/" is refused rather than stripped, so a listed address is kept
        // only when it was already a bare origin.
        if (u.UserInfo.Length > 0 || u.Query.Length > 0 || u.Fragment.Length > 0 || u.AbsolutePath != "/") return null;
        return u.GetLeftPart(UriPartial.Authority);
    }

    /// <summary>Re-hash everything on every run, even files whose size and date did not change.</summary>
    public bool FullVerify { get; init; }

    private Dictionary<string, CacheEntry> _cache = new(StringComparer.OrdinalIgnoreCase);
    private bool _cacheDirty;

    public string CacheFile => Path.Combine(_root, CacheFileName);

    /// <summary>Removes the executable this one replaced on the previous run.</summary>
    public static void CleanupOldSelf(string selfPath)
    {
        if (selfPath is null) return;
        // The old copy may still be locked by a process that has not exited; it is retried on the
        // next start.
        try { File.Delete(selfPath + ".old"); }
        catch { /* still locked or already gone */ }
    }

    private string ReadLocalVersion()
    {
        if (!File.Exists(VersionFile)) return "";
        return (File.ReadLines(VersionFile).FirstOrDefault() ?? "").Trim();
    }

    private sealed record Manifest(string Version, string? MinVersion, List<ManifestFile> Files, string? ApiUrl, bool RenameShortcuts)
    {
        public static Manifest Parse(byte[] raw)
        {
            using var doc = JsonDocument.Parse(raw);
            var root = doc.RootElement;
            var version = root.GetProperty("version").GetString();
            // A line break is refused because the version is written to version.txt and read back
            // as its first line only.
            if (string.IsNullOrWhiteSpace(version) || version.IndexOfAny(['\r', '\n']) >= 0)
                throw new FormatException("version");
            string? min = root.TryGetProperty("min_version", out var m) && m.ValueKind == JsonValueKind.String
                ? m.GetString() : null;
            var files = new List<ManifestFile>();
            foreach (var f in root.GetProperty("files").EnumerateArray())
            {
                var sha = f.GetProperty("sha256").GetString() ?? "";
                // Only the length is checked here; a non-hex value just never matches a computed
                // hash.
                if (sha.Length != 64) throw new FormatException("sha256");
                long size = f.GetProperty("size").GetInt64();
                if (size < 0) throw new FormatException("size");
                bool ro = f.TryGetProperty("readonly", out var r) && r.ValueKind == JsonValueKind.True;
                files.Add(new ManifestFile(f.GetProperty("path").GetString() ?? "", size, sha, ro));
            }
            if (files.Count == 0) throw new FormatException("files");
            // The API address is reduced by HttpsOrigin, so only an https origin with no path,
            // query or user info is ever kept.
            string? api = root.TryGetProperty("api_url", out var a) && a.ValueKind == JsonValueKind.String
                ? HttpsOrigin(a.GetString()) : null;
            bool ren = root.TryGetProperty("rename_shortcuts", out var rc) && rc.ValueKind == JsonValueKind.True;
            return new Manifest(version.Trim(), min, files, api, ren);
        }
    }

    private sealed record ManifestFile(string Path, long Size, string Sha256, bool ReadOnly);

    private async Task<(Manifest? m, UpdateOutcome o, string msg)> FetchListAsync(CancellationToken ct)
    {
        byte[] raw;
        try
        {
            using var resp = await GetAsync(_base + "/manifest.json", null, ct);
            if (resp.StatusCode == HttpStatusCode.NotFound)
                return (null, UpdateOutcome.NoManifest, "No update list on the server: continuing without update");
            if (!resp.IsSuccessStatusCode)
                return (null, UpdateOutcome.Offline, $"Update server answered {(int)resp.StatusCode}: continuing without update");
            raw = await resp.Content.ReadAsByteArrayAsync(ct);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or IOException)
        {
            // A timeout from SendAsync counts as offline, but a cancellation the caller asked for
            // is rethrown.
            if (ex is OperationCanceledException && ct.IsCancellationRequested) throw;
            return (null, UpdateOutcome.Offline, "Update server not reachable: continuing without update");
        }

        // The signature is checked over the exact bytes received, before any parsing, so nothing
        // in an unsigned list is ever acted on.
        if (!await SignatureOkAsync(raw, ct))
            return (null, UpdateOutcome.Refused, "Update refused: the server's list does not carry the official signature");

        try { return (Manifest.Parse(raw), UpdateOutcome.UpToDate, ""); }
        catch (Exception) { return (null, UpdateOutcome.Failed, "Invalid update list on the server"); }
    }

    /// <summary>
    /// Reads the server's signed list and says whether it differs from what is installed,
    /// without downloading a single file. The limit covers the whole read of the list.
    /// </summary>
    public async Task<ListCheckResult> CheckListAsync(TimeSpan timeout, CancellationToken ct = default)
    {
        var local = ReadLocalVersion();
        using var limite = CancellationTokenSource.CreateLinkedTokenSource(ct);
        limite.CancelAfter(timeout);
        Manifest? m; UpdateOutcome outcome; string msg;
        // The linked limit covers fetching both the list and its signature; only its expiry
        // becomes Unreached.
        try { (m, outcome, msg) = await FetchListAsync(limite.Token); }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        { return new(ListCheck.Unreached, local, null, $"Update server did not answer in {timeout.TotalSeconds:0} s"); }

        // A missing or badly signed list is Unavailable; any other failure to read it counts as
        // Unreached.
        if (m is null)
            return new(outcome is UpdateOutcome.NoManifest or UpdateOutcome.Refused ? ListCheck.Unavailable : ListCheck.Unreached,
                       local, null, msg);

        SignedApiUrl = m.ApiUrl;                                  // only from a signed list
        SignedRenameShortcuts = m.RenameShortcuts;
        // Exact string comparison, so "1.0" and "1.0.0" count as different versions.
        if (local == m.Version) return new(ListCheck.Same, local, m.Version, "Version " + local + ": no new update");
        // Older is reported only when both versions parse; a version that does not parse is
        // treated as Newer.
        if (Version.TryParse(local, out var l) && Version.TryParse(m.Version, out var s) && s < l)
            return new(ListCheck.Older, local, m.Version, $"List {m.Version} is older than the installed {local}: ignored");
        return new(ListCheck.Newer, local, m.Version, $"New version {m.Version} (installed: {(local.Length == 0 ? "none" : local)})");
    }

    public async Task<UpdateResult> RunAsync(CancellationToken ct = default)
    {
        var local = ReadLocalVersion();
        var fetched = await FetchListAsync(ct);
        var m = fetched.m;
        if (m is null) return new UpdateResult(fetched.o, fetched.msg, local, false, false, 0);
        SignedApiUrl = m.ApiUrl;                                  // only from a signed list
        SignedRenameShortcuts = m.RenameShortcuts;

        bool blocking = IsBelow(local, m.MinVersion);
        bool sameVersion = local == m.Version;

        // Same version as the server: still walk the list and repair anything changed or missing.
        _say(sameVersion ? "Version " + local + ": checking files..." : "New version " + m.Version + ": checking files...");
        LoadCache();

        var need = new List<(ManifestFile f, string path)>();
        // Progress is weighted by bytes, not by file count; with a 900 MB file and a 100 MB file
        // listed in that order, it reports 0% then 90%.
        long totalBytes = FullVerify ? m.Files.Sum(x => x.Size) : 0;
        long seenBytes = 0;
        int conferidos = 0;
        int pctAntes = -1;
        foreach (var f in m.Files)
        {
            if (FullVerify)
            {
                // An empty total reports 100% instead of dividing by zero.
                int pct = totalBytes > 0 ? (int)(100 * seenBytes / totalBytes) : 100;
                if (pct != pctAntes) { _say($"Verifying files: {pct}%"); pctAntes = pct; }
                seenBytes += f.Size;
            }
            // Skipped entries are neither hashed, downloaded nor counted in conferidos.
            if (NomeLauncher.IgnorarNaLista(f.Path, _selfPath)) continue;   // never written by this process
            var path = ResolveInside(f.Path);
            // One bad path refuses the whole list before anything has been downloaded.
            if (path is null) return new UpdateResult(UpdateOutcome.Refused, "Path refused in update list: " + f.Path, local, blocking, false, 0);
            conferidos++;
            if (await SameAsync(path, f, ct)) continue;
            need.Add((f, path));
        }
        SaveCache();

        // Only a matching version with nothing to repair returns without writing the cache or
        // version file.
        if (sameVersion && need.Count == 0)
            return new UpdateResult(UpdateOutcome.UpToDate,
                FullVerify ? $"Version {local}: {conferidos} file(s) verified, 0 repaired"
                           : $"Version {local} (up to date, files verified)", local, false, true, 0);

        if (sameVersion) _say($"{need.Count} game file(s) changed or missing: repairing...");
        long total = need.Sum(n => n.f.Size);
        _say($"Downloading {need.Count} file(s), {total / 1048576.0:0.0} MB...");

        bool restart = false;
        long done = 0;
        foreach (var (f, path) in need)
        {
            var tmp = path + ".upd";
            // The partial file is kept between tries: each one continues where the previous
            // got to (HTTP Range), so a connection that drops costs only the interrupted read.
            for (int tentativa = 0; ; tentativa++)
            {
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                    await DownloadAsync(f, tmp, done, total, ct);
                    break;
                }
                catch (Exception ex) when (Passageiro(ex, ct) && tentativa < RetryDelays.Length)
                {
                    _say($"Connection dropped ({ex.Message}). Resuming {f.Path} (attempt {tentativa + 2} of {RetryDelays.Length + 1})...");
                    await Task.Delay(RetryDelays[tentativa], ct);
                }
                catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
                {
                    var keep = Passageiro(ex, ct) ? " Progress was kept: open the launcher again to resume." : "";
                    return new UpdateResult(UpdateOutcome.Failed,
                        $"Download of {f.Path} failed: {ex.Message}.{keep}", local, blocking, false, 0);
                }
            }
            // The whole file is hashed again after download, including bytes kept from earlier
            // tries, so a resume that joined mismatched halves is caught here.
            if (!string.Equals(await HashAsync(tmp, ct), f.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                TryDelete(tmp);
                return new UpdateResult(UpdateOutcome.Failed, "Downloaded file does not match: " + f.Path + ". Try again.", local, blocking, false, 0);
            }

            // Swapping a file that is in use: the running executable cannot be overwritten
            // in place, but it CAN be renamed (the path is then free for the new copy).
            // The leftover `.old` is removed on a later start by CleanupOldSelf.
            try
            {
                if (File.Exists(path))
                {
                    // ReadOnly is cleared first because File.Move with overwrite fails on a
                    // read-only target.
                    File.SetAttributes(path, File.GetAttributes(path) & ~FileAttributes.ReadOnly);
                    if (_selfPath is not null
                        && string.Equals(path, _selfPath, StringComparison.OrdinalIgnoreCase))
                    {
                        // The running executable can be renamed but not overwritten; after the
                        // move its path is free for the new copy below.
                        File.Move(path, path + ".old", true);
                        restart = true;
                    }
                }
                File.Move(tmp, path, true);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                TryDelete(tmp);
                return new UpdateResult(UpdateOutcome.Failed, "Could not replace " + f.Path + " (close the game and open the launcher again)",
                    local, blocking, false, 0);
            }
            done += f.Size;
            // Records the new file's size and time so the next run can skip hashing it when it is
            // larger than SmallLimitBytes.
            Remember(path, f.Sha256);
        }

        // ReadOnly is reapplied to every flagged file, not only those replaced, so a flag the user
        // cleared is restored too.
        foreach (var f in m.Files.Where(v => v.ReadOnly && !NomeLauncher.IgnorarNaLista(v.Path, _selfPath)))
        {
            var p = ResolveInside(f.Path);
            try { File.SetAttributes(p, File.GetAttributes(p) | FileAttributes.ReadOnly); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
        SaveCache();
        // Written last, only after every file was replaced and verified, so an interrupted run
        // leaves the old version and the next run checks again.
        File.WriteAllText(VersionFile, m.Version);

        if (restart)
            return new UpdateResult(UpdateOutcome.UpdatedRestart, "Updated to version " + m.Version, m.Version, false, true, need.Count);
        return sameVersion
            ? new UpdateResult(UpdateOutcome.Repaired,
                FullVerify ? $"Version {m.Version}: {conferidos} file(s) verified, {need.Count} repaired"
                           : $"Version {m.Version}: {need.Count} file(s) repaired", m.Version, false, true, need.Count)
            : new UpdateResult(UpdateOutcome.Updated, "Updated to version " + m.Version, m.Version, false, true, need.Count);
    }

    private async Task<bool> SignatureOkAsync(byte[] raw, CancellationToken ct)
    {
        string sigText;
        try
        {
            using var resp = await GetAsync(_base + "/manifest.sig", null, ct);
            if (!resp.IsSuccessStatusCode) return false;
            sigText = (await resp.Content.ReadAsStringAsync(ct)).Trim();
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
        { return false; }

        try
        {
            var sig = Convert.FromBase64String(sigText);
            using var rsa = RSA.Create();
            rsa.FromXmlString(_publicKey);
            return rsa.VerifyData(raw, sig, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        }
        catch (Exception) { return false; }
    }

    // Refuses anything that is not a plain relative file path inside the client folder.
    // Case-insensitive on purpose, as the client folder is.
    public string? ResolveInside(string rel)
    {
        // Only letters, digits and a few punctuation marks pass, so drive letters, backslashes,
        // colons and "." or ".." segments are refused before the path is ever combined.
        if (string.IsNullOrEmpty(rel) || !SafePath.IsMatch(rel) || DotDot.IsMatch(rel) || rel.StartsWith('/')) return null;
        var full = Path.GetFullPath(Path.Combine(_root, rel.Replace('/', Path.DirectorySeparatorChar)));
        // The prefix check catches anything Combine and GetFullPath resolve outside _root; _root
        // always ends in a separator, so a sibling folder such as "client2" cannot pass as
        // "client". Equal length means the path named the root itself.
        if (!full.StartsWith(_root, StringComparison.OrdinalIgnoreCase) || full.Length == _root.Length) return null;
        if (string.Equals(Path.GetFileName(full), VersionFileName, StringComparison.OrdinalIgnoreCase)
            && Path.GetDirectoryName(full) + Path.DirectorySeparatorChar == _root) return null;
        return full;
    }

    private async Task<bool> SameAsync(string path, ManifestFile f, CancellationToken ct)
    {
        var info = new FileInfo(path);
        if (!info.Exists) return false;
        long len = info.Length;
        if (len != f.Size) return false;

        var key = Path.GetRelativePath(_root, path);
        var mtime = info.LastWriteTimeUtc.Ticks;
        // Only files above SmallLimitBytes (64 MB by default) trust the cache, and only when size
        // and last write time both match exactly; smaller files are always hashed.
        if (!FullVerify && len > SmallLimitBytes
            && _cache.TryGetValue(key, out var c) && c.Size == len && c.Mtime == mtime)
            return string.Equals(c.Sha256, f.Sha256, StringComparison.OrdinalIgnoreCase);

        // 50L << 20 is 50 MB; a message is shown only for files slow enough to hash that the user
        // would otherwise see no progress.
        if (len > 50L << 20) _say($"Checking {f.Path} ({len >> 20} MB)...");
        var got = await HashAsync(path, ct);
        // Files at or below the limit are never cached, because they are re-hashed every run
        // anyway.
        if (len > SmallLimitBytes)
        {
            _cache[key] = new CacheEntry(len, mtime, got);
            _cacheDirty = true;
        }
        return string.Equals(got, f.Sha256, StringComparison.OrdinalIgnoreCase);
    }

    private void Remember(string path, string sha)
    {
        var info = new FileInfo(path);
        if (!info.Exists || info.Length <= SmallLimitBytes) return;
        // Upper-cased to match Convert.ToHexString, though comparisons ignore case anyway.
        _cache[Path.GetRelativePath(_root, path)] = new CacheEntry(info.Length, info.LastWriteTimeUtc.Ticks, sha.ToUpperInvariant());
        _cacheDirty = true;
    }

    private void LoadCache()
    {
        try
        {
            // A missing, unreadable or malformed cache leaves the dictionary empty, which only
            // costs a full hash of large files.
            var parsed = JsonSerializer.Deserialize<Dictionary<string, CacheEntry>>(File.ReadAllBytes(CacheFile));
            // Comparer is reapplied because the deserialized dictionary compares keys
            // case-sensitively.
            if (parsed is not null) _cache = new Dictionary<string, CacheEntry>(parsed, StringComparer.OrdinalIgnoreCase);
        }
        catch (Exception) { /* start empty */ }
    }

    private void SaveCache()
    {
        // Skips the write when nothing changed, so a run that hashed only small files never
        // touches the cache file.
        if (!_cacheDirty) return;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(CacheFile)!);
            File.WriteAllBytes(CacheFile, JsonSerializer.SerializeToUtf8Bytes(_cache));
            _cacheDirty = false;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { /* next run just re-hashes */ }
    }

    private sealed record CacheEntry(long Size, long Mtime, string Sha256);

    private async Task DownloadAsync(ManifestFile f, string tmp, long done, long total, CancellationToken ct)
    {
        var url = _base + "/files/" + string.Join('/', f.Path.Split('/').Select(Uri.EscapeDataString));
        long have = File.Exists(tmp) ? new FileInfo(tmp).Length : 0;
        // A leftover longer than the listed size cannot be a prefix of the right file, so it is
        // discarded and the download starts over.
        if (have > f.Size) { TryDelete(tmp); have = 0; }

        // A Range header is sent only for a partial file; a file already at full size asks for a
        // range starting past its end, which is answered by 416.
        using var resp = await GetAsync(url, have > 0 && have < f.Size ? have : null, ct);
        // 416 with a complete partial file means the previous try wrote every byte; the hash check
        // that follows still decides whether it is kept.
        if (resp.StatusCode == HttpStatusCode.RequestedRangeNotSatisfiable && have == f.Size) return;
        resp.EnsureSuccessStatusCode();
        // A server that ignores Range answers 200 with the whole body, so the partial file must be
        // overwritten from the start instead of appended to.
        bool append = resp.StatusCode == HttpStatusCode.PartialContent && have > 0;
        if (!append) have = 0;

        await using var input = await resp.Content.ReadAsStreamAsync(ct);
        await using var output = new FileStream(tmp, append ? FileMode.Append : FileMode.Create,
            FileAccess.Write, FileShare.None, 65536, useAsync: true);
        var buf = new byte[1 << 20];
        long got = have;
        int lastPct = -1;
        while (true)
        {
            using var stall = CancellationTokenSource.CreateLinkedTokenSource(ct);
            stall.CancelAfter(_stall);                  // deadline spans this one read only
            int n;
            // A read that produces nothing within _stall is turned into an IOException so
            // Passageiro treats it as retryable, while a user cancellation still propagates.
            try { n = await input.ReadAsync(buf, stall.Token); }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            { throw new IOException("download stalled"); }
            if (n == 0) break;
            got += n;
            // Stops as soon as the body runs past the listed size, so a wrong or endless response
            // cannot fill the disk; InvalidDataException is not retried.
            if (got > f.Size)
            {
                output.Close();
                TryDelete(tmp);
                throw new InvalidDataException("larger than listed");
            }
            await output.WriteAsync(buf.AsMemory(0, n), ct);
            int pct = total > 0 ? (int)(100 * (done + got) / total) : 100;
            if (pct != lastPct) { _say($"Downloading {f.Path}: {pct}%"); lastPct = pct; }
        }
        // A body that ends early leaves the partial file in place, and as an IOException it is
        // retried with a Range from where it stopped.
        if (got != f.Size) throw new IOException($"incomplete ({got} of {f.Size} bytes)");
    }

    /// <summary>A failure the next try can fix: broken connection, timeout, stall, server error.</summary>
    private static bool Passageiro(Exception ex, CancellationToken ct) => ex switch
    {
        OperationCanceledException => !ct.IsCancellationRequested,
        HttpRequestException h => h.StatusCode is null || (int)h.StatusCode >= 500,
        InvalidDataException => false,
        IOException => true,
        _ => false,
    };

    private Task<HttpResponseMessage> GetAsync(string url, long? from, CancellationToken ct)
    {
        var req = new HttpRequestMessage(HttpMethod.Get, url);
        req.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true };
        if (from is not null) req.Headers.Range = new RangeHeaderValue(from, null);
        return SendAsync(req, ct);
    }

    /// <summary>
    /// Sends with only the time to the first response bytes bounded. _http.Timeout is
    /// infinite (the body is read with its own stall deadline), so a dead host must be
    /// cut here; the typed task lets callers still tell it from a user cancellation.
    /// </summary>
    private async Task<HttpResponseMessage> SendAsync(HttpRequestMessage req, CancellationToken ct)
    {
        using var headers = CancellationTokenSource.CreateLinkedTokenSource(ct);
        headers.CancelAfter(TimeSpan.FromSeconds(15));
        // ResponseHeadersRead returns once headers arrive, so the 15 s limit bounds only
        // connecting and waiting for the status line, never the body.
        try { return await _http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, headers.Token); }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        { throw new TaskCanceledException("timeout"); }
    }

    private static async Task<string> HashAsync(string path, CancellationToken ct)
    {
        await using var s = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20, useAsync: true);
        var hash = await SHA256.HashDataAsync(s, ct);
        return Convert.ToHexString(hash);
    }

    public static bool IsBelow(string local, string? min)
    {
        // No minimum or an unparsable one never blocks.
        if (string.IsNullOrWhiteSpace(min) || !Version.TryParse(min, out var floor)) return false;
        // An empty installed version is below any valid minimum; an unparsable installed version
        // is never treated as below it.
        return string.IsNullOrEmpty(local) || (Version.TryParse(local, out var v) && v < floor);
    }

    private static void TryDelete(string path)
    {
        try { File.Delete(path); } catch { }
    }
}
