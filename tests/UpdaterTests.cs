/*
 * Runs ClientUpdater against ServidorDeLista, which publishes a signed file list made of a
 * version, an optional minimum version and file contents, and creates updaters for a folder. The
 * tests cover the outcomes a run can reach and their exit codes: 0 updated or repaired, 1 refused,
 * 2 offline and 3 failed. They also cover refusal of lists with a foreign signature or paths that
 * leave the folder, repair of changed files, blocking below a minimum version, and CheckListAsync
 * comparing versions without writing files.
 */
using System.Security.Cryptography;

namespace Fenviria.Launcher.Tests;

public class UpdaterTests
{
    /// <summary>
    /// One file sits in a subfolder, so a run must create the Profiles directory.
    /// </summary>
    private static readonly Dictionary<string, string> Cliente = new()
    {
        ["wolf.xfs"] = "dados do jogo",
        ["Profiles/Player.txt"] = "ShadowLevel = 1",
    };

    [Fact]
    public async Task UpdateOnly_DownloadsCheckedFilesAndWritesVersionLast()
    {
        using var p = new Pasta();
        var srv = new ServidorDeLista();
        srv.Publicar("1.2.0", null, Cliente);

        UpdateResult r = await srv.Updater(p.Dir).RunAsync();

        // On an empty folder, both listed files count as repaired.
        Assert.Equal((UpdateOutcome.Updated, 0, true, 2), (r.Outcome, r.ExitCode, r.Verified, r.Repaired));
        Assert.Equal("dados do jogo", File.ReadAllText(p["wolf.xfs"]));
        Assert.Equal("ShadowLevel = 1", File.ReadAllText(p[Path.Combine("Profiles", "Player.txt")]));
        Assert.Equal("1.2.0", File.ReadAllText(p["version.txt"]));
        Assert.Equal(UpdateOutcome.UpToDate, (await srv.Updater(p.Dir).RunAsync()).Outcome);

        // a file that does not match its listed hash fails the run, and version.txt keeps the old version
        srv.Publicar("1.3.0", null, Cliente, new() { ["wolf.xfs"] = "dados do JOGO" });
        // The mismatch fails the run with code 3. It does not block, because no minimum version is
        // set.
        r = await srv.Updater(p.Dir).RunAsync();
        Assert.Equal((UpdateOutcome.Failed, 3, false), (r.Outcome, r.ExitCode, r.Blocking));
        Assert.Equal("1.2.0", File.ReadAllText(p["version.txt"]));
        // No wolf.xfs.upd file is left behind after the failed run.
        Assert.False(File.Exists(p["wolf.xfs.upd"]));
    }

    [Fact]
    public async Task ListSignedByAnotherKey_IsRefusedAndNothingWritten()
    {
        using var p = new Pasta();
        var srv = new ServidorDeLista();
        // The list is signed with a freshly made RSA key rather than the updater's, so it is
        // refused with code 1. The folder stays empty, without even a version.txt.
        srv.Publicar("1.2.0", null, Cliente, assinante: RSA.Create(2048));

        UpdateResult r = await srv.Updater(p.Dir).RunAsync();

        Assert.Equal((UpdateOutcome.Refused, 1), (r.Outcome, r.ExitCode));
        Assert.Empty(Directory.GetFileSystemEntries(p.Dir));
    }

    [Fact]
    public async Task PathsOutsideTheFolder_AreRefused()
    {
        using var p = new Pasta();
        var srv = new ServidorDeLista();
        // A single entry that escapes the folder refuses the whole list, so ok.txt is not written
        // either.
        srv.Publicar("1.2.0", null, new() { ["ok.txt"] = "a", ["../fora.txt"] = "b" });

        UpdateResult r = await srv.Updater(p.Dir).RunAsync();

        Assert.Equal((UpdateOutcome.Refused, 1), (r.Outcome, r.ExitCode));
        Assert.False(File.Exists(p["ok.txt"]));
        Assert.False(File.Exists(Path.Combine(Path.GetDirectoryName(p.Dir)!, "fora.txt")));
        var u = srv.Updater(p.Dir);
        // Rejected forms are parent escapes, Unix and Windows rooted paths, a top-level
        // version.txt, a "./" prefix, an empty string and backslashes. Only the top-level
        // version.txt is reserved; a nested sub/version.txt resolves.
        foreach (var ruim in new[] { "a/../../x", "/etc/passwd", @"C:\x", "version.txt", "./x", "", "a\\b" })
            Assert.Null(u.ResolveInside(ruim));
        Assert.Equal(p[Path.Combine("sub", "version.txt")], u.ResolveInside("sub/version.txt"));
    }

    [Fact]
    public async Task ChangedFile_IsRepairedAtTheSameVersion()
    {
        using var p = new Pasta();
        var srv = new ServidorDeLista();
        srv.Publicar("1.2.0", null, Cliente);
        await srv.Updater(p.Dir).RunAsync();
        File.WriteAllText(p["wolf.xfs"], "dados do JOGO");
        // One changed and one deleted file are both restored at the same version, which gives
        // Repaired with a count of 2.
        File.Delete(p[Path.Combine("Profiles", "Player.txt")]);

        UpdateResult r = await srv.Updater(p.Dir).RunAsync();

        Assert.Equal((UpdateOutcome.Repaired, 0, 2), (r.Outcome, r.ExitCode, r.Repaired));
        Assert.Equal("dados do jogo", File.ReadAllText(p["wolf.xfs"]));
    }

    [Fact]
    public async Task BelowMinVersion_BlocksWhenTheUpdateFails()
    {
        using var p = new Pasta();
        p.Escrever("version.txt", "1.0");
        var srv = new ServidorDeLista();
        // The local 1.0 is below the minimum of 1.5, so when the update fails the result is
        // blocking.
        srv.Publicar("2.0", "1.5", Cliente, new() { ["wolf.xfs"] = "outra coisa" });

        UpdateResult r = await srv.Updater(p.Dir).RunAsync();

        Assert.Equal((UpdateOutcome.Failed, true), (r.Outcome, r.Blocking));
        // An empty local version counts as below the minimum. An equal version, an unparsable
        // local version or an unparsable minimum does not.
        Assert.True(ClientUpdater.IsBelow("", "1.5"));
        Assert.False(ClientUpdater.IsBelow("1.5", "1.5"));
        Assert.False(ClientUpdater.IsBelow("x", "1.5"));
        Assert.False(ClientUpdater.IsBelow("1.0", "nada"));
    }

    [Fact]
    public async Task VerifyFiles_RehashesWhatTheCacheWouldTrust()
    {
        using var p = new Pasta();
        var srv = new ServidorDeLista();
        srv.Publicar("1.2.0", null, Cliente);
        await srv.Updater(p.Dir, smallLimit: 0).RunAsync();
        // same size and write time: only a full verify sees the change
        var quando = File.GetLastWriteTimeUtc(p["wolf.xfs"]);
        File.WriteAllText(p["wolf.xfs"], "DADOS DO JOGO");
        File.SetLastWriteTimeUtc(p["wolf.xfs"], quando);

        // Without fullVerify, the unchanged size and write time make the changed file pass as up
        // to date.
        Assert.Equal(UpdateOutcome.UpToDate, (await srv.Updater(p.Dir, smallLimit: 0).RunAsync()).Outcome);
        UpdateResult r = await srv.Updater(p.Dir, fullVerify: true, smallLimit: 0).RunAsync();

        Assert.Equal((UpdateOutcome.Repaired, 1), (r.Outcome, r.Repaired));
        // A full verify rehashes both files and restores the changed one.
        Assert.Contains("2 file(s) verified, 1 repaired", r.Message);
        Assert.Equal("dados do jogo", File.ReadAllText(p["wolf.xfs"]));
    }

    [Fact]
    public async Task CheckList_ComparesWithoutDownloading()
    {
        using var p = new Pasta();
        p.Escrever("version.txt", "1.2.0\n");
        var srv = new ServidorDeLista();
        var tempo = TimeSpan.FromSeconds(5);

        srv.Publicar("1.3.0", null, Cliente);
        // The local "1.2.0\n" is read back trimmed as 1.2.0. Newer is reported, but nothing is
        // downloaded.
        ListCheckResult r = await srv.Updater(p.Dir).CheckListAsync(tempo);
        Assert.Equal((ListCheck.Newer, "1.2.0", "1.3.0"), (r.Kind, r.Local, r.Server));
        Assert.False(File.Exists(p["wolf.xfs"]));

        srv.Publicar("1.2.0", null, Cliente);
        Assert.Equal(ListCheck.Same, (await srv.Updater(p.Dir).CheckListAsync(tempo)).Kind);
        srv.Publicar("1.1.9", null, Cliente);
        Assert.Equal(ListCheck.Older, (await srv.Updater(p.Dir).CheckListAsync(tempo)).Kind);
        // A list with a foreign signature and an empty response both give Unavailable.
        srv.Publicar("1.3.0", null, Cliente, assinante: RSA.Create(2048));
        Assert.Equal(ListCheck.Unavailable, (await srv.Updater(p.Dir).CheckListAsync(tempo)).Kind);
        srv.Respostas.Clear();
        Assert.Equal(ListCheck.Unavailable, (await srv.Updater(p.Dir).CheckListAsync(tempo)).Kind);
        // An unreachable server gives Unreached with a null Server version. The same state makes
        // RunAsync report Offline with code 2.
        srv.Fora = true;
        r = await srv.Updater(p.Dir).CheckListAsync(tempo);
        Assert.Equal((ListCheck.Unreached, (string?)null), (r.Kind, r.Server));
        UpdateResult fora = await srv.Updater(p.Dir).RunAsync();
        Assert.Equal((UpdateOutcome.Offline, 2), (fora.Outcome, fora.ExitCode));
    }
}
