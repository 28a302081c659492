/*
 * Covers the move from the old launcher names to NomeLauncher.Atual: copying the old exe and
 * handing over to the new one, moving the config folder, deleting old exes and retargeting
 * shortcuts, and renaming shortcuts and their folders. Shortcut reading, writing and icon setting
 * are passed in as delegates, so here .lnk files are plain text holding the target path. The
 * "PATH" collection keeps these tests from running in parallel with the other tests in that
 * collection.
 */
using System.Diagnostics;

namespace Fenviria.Launcher.Tests;

[Collection("PATH")]
public class RenameTests
{
    [Fact]
    public void OldExe_CopiesItselfAndHandsOverWithTheArguments()
    {
        using var p = new Pasta();
        // The old exe is a shell script that writes its arguments to "args" beside itself and
        // exits with 7, so the test can see what the handed-over process received. It needs a Unix
        // shell.
        var antigo = p.Escrever(NomeLauncher.AntigoHunt, "#!/bin/sh\necho \"$@\" > \"$(dirname \"$0\")/args\"\nexit 7\n");
        File.SetUnixFileMode(antigo, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        Assert.True(NomeLauncher.EhAntigo(antigo));
        Assert.False(NomeLauncher.EhAntigo(p[NomeLauncher.Atual]));

        // PrepararNovo copies the old file to the Atual name in the same folder and returns that
        // path.
        string novo = NomeLauncher.PrepararNovo(antigo);
        Process filho = NomeLauncher.PassarAVez(novo, ["--update-only", "a b"]);
        filho.WaitForExit();

        Assert.Equal(p[NomeLauncher.Atual], novo);
        Assert.Equal(7, filho.ExitCode);
        // echo joins its arguments with spaces, so "a b" appears as it was passed.
        Assert.Equal("--update-only a b\n", File.ReadAllText(p["args"]));
        // an existing WolfHunter.exe is not overwritten, and a new exe that cannot start gives null
        File.WriteAllText(novo, "já existe");
        // An existing new exe is left untouched and its path is still returned.
        Assert.Equal(novo, NomeLauncher.PrepararNovo(antigo));
        Assert.Equal("já existe", File.ReadAllText(novo));
        var log = new List<string>();
        // A target that cannot start returns null and writes exactly one log line.
        Assert.Null(NomeLauncher.PassarAVez(p["nao-existe.exe"], [], log.Add));
        Assert.Single(log);
    }

    [Fact]
    public void MigrarConfig_MovesTheOldFolderOnlyWhenTheNewOneIsMissing()
    {
        using var p = new Pasta();
        p.Escrever(Path.Combine("velha", "settings.json"), "{\"Username\":\"ana\"}");
        // The new folder is missing, so the old one is moved there whole.
        NomeLauncher.MigrarConfig(p["velha"], p["nova"]);
        Assert.Equal("{\"Username\":\"ana\"}", File.ReadAllText(Path.Combine(p["nova"], "settings.json")));
        Assert.False(Directory.Exists(p["velha"]));

        p.Escrever(Path.Combine("velha", "settings.json"), "{}");
        // Now the new folder exists, so the old one is left alone and the new settings stay "ana".
        NomeLauncher.MigrarConfig(p["velha"], p["nova"]);
        Assert.Equal("{\"Username\":\"ana\"}", File.ReadAllText(Path.Combine(p["nova"], "settings.json")));
    }

    [Fact]
    public void LimparAntigo_RetargetsShortcutsGivesTheIconAndDeletesOldExes()
    {
        using var p = new Pasta();
        var self = p.Escrever(Path.Combine("jogo", NomeLauncher.Atual), "");
        var jogo = Path.GetDirectoryName(self)!;
        foreach (var velho in new[] { NomeLauncher.AntigoHunt, NomeLauncher.AntigoReverse + ".old" })
        {
            File.WriteAllText(Path.Combine(jogo, velho), "");
            File.SetAttributes(Path.Combine(jogo, velho), FileAttributes.ReadOnly);
        }
        p.Escrever(Path.Combine("jogo", "launcher", "icon.ico"), "");
        var hunt = p.Escrever(Path.Combine("desk", "Wolf the Hunt.lnk"), Path.Combine(jogo, NomeLauncher.AntigoHunt));
        var rev = p.Escrever(Path.Combine("desk", "sub", "Rev.lnk"), Path.Combine(jogo, NomeLauncher.AntigoReverse));
        var unins = p.Escrever(Path.Combine("desk", "Uninstall.lnk"), Path.Combine(jogo, "unins000.exe"));
        var outro = p.Escrever(Path.Combine("desk", "Outro.lnk"), "/outro/WolfTheHunt.exe");
        var icones = new List<string>();

        // The delegates read a target, write a target and set an icon. A missing folder in the
        // list is skipped.
        int n = NomeLauncher.LimparAntigo(self, null, [p["desk"], p["nao-existe"]], File.ReadAllText,
            File.WriteAllText, (lnk, ico) => { icones.Add(lnk + "," + ico); return true; });

        // Two shortcuts pointed at old exes and both now point at self. A shortcut to another
        // folder's exe stays as it was.
        Assert.Equal(2, n);
        Assert.Equal(self, File.ReadAllText(hunt));
        Assert.Equal(self, File.ReadAllText(rev));
        Assert.Equal("/outro/WolfTheHunt.exe", File.ReadAllText(outro));
        // The uninstaller shortcut is not retargeted but gets the launcher icon.
        Assert.Equal([unins + "," + Path.Combine(jogo, "launcher", "icon.ico")], icones);
        // Both old exes, including the ".old" one, are deleted despite being read-only, leaving
        // only self.
        Assert.Equal([self], Directory.GetFiles(jogo));
        // the old exe itself never cleans
        Assert.Equal(0, NomeLauncher.LimparAntigo(Path.Combine(jogo, NomeLauncher.AntigoHunt), null, [p["desk"]], File.ReadAllText));
    }

    [Fact]
    public void RenomearAtalhos_RenamesOurShortcutsAndTheirFolders()
    {
        using var p = new Pasta();
        var self = p.Escrever(Path.Combine("jogo", NomeLauncher.Atual), "");
        p.Escrever(Path.Combine("desk", "Wolf the Hunt.lnk"), self);
        p.Escrever(Path.Combine("desk", "WolfHunter.lnk"), self);
        p.Escrever(Path.Combine("desk", "Jogar Wolf The Hunt.lnk"), self);
        p.Escrever(Path.Combine("desk", "Wolf the Hunt Fan.lnk"), "/outro/prog.exe");
        p.Escrever(Path.Combine("menu", "Wolf the Hunt", "Wolf the Hunt.lnk"), self);
        p.Escrever(Path.Combine("menu", "Wolf the Hunt", "Leia.txt"), "");
        p.Escrever(Path.Combine("menu", "wolfthehunt-reboot", "Desinstalar.lnk"), p[Path.Combine("jogo", "unins000.exe")]);
        p.Escrever(Path.Combine("menu", "WolfHunter", "Desinstalar.lnk"), "já");

        int n = NomeLauncher.RenomearAtalhos(self, null, [p["desk"], p["menu"]], File.ReadAllText);

        // The assertions below show the result. Our shortcuts are renamed to WolfHunter, and the
        // duplicate "Wolf the Hunt.lnk" on the desktop disappears. The "Fan" shortcut to another
        // program stays. Both menu folders end up as a single WolfHunter folder holding their
        // files.
        Assert.Equal(5, n);
        Assert.Equal(["Jogar WolfHunter.lnk", "Wolf the Hunt Fan.lnk", "WolfHunter.lnk"],
            Directory.GetFiles(p["desk"]).Select(Path.GetFileName).Order(StringComparer.Ordinal));
        Assert.Equal(["WolfHunter"], Directory.GetDirectories(p["menu"]).Select(Path.GetFileName));
        Assert.Equal(["Desinstalar.lnk", "Leia.txt", "WolfHunter.lnk"],
            Directory.GetFiles(p[Path.Combine("menu", "WolfHunter")]).Select(Path.GetFileName).Order(StringComparer.Ordinal));
        // The existing Desinstalar.lnk in WolfHunter is kept, not replaced by the one from the
        // merged folder.
        Assert.Equal("já", File.ReadAllText(p[Path.Combine("menu", "WolfHunter", "Desinstalar.lnk")]));
    }
}
