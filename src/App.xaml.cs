using System;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;

namespace Fenviria.Launcher;

public partial class App : Application
{
    /// <summary>
    /// The order of the branches matters: the firewall child goes first, then the rename hand-off,
    /// then the update-only modes, and the single-instance lock comes last, so helper runs never
    /// compete for the lock.
    /// </summary>
    protected override void OnStartup(StartupEventArgs e)
    {
        // every run opens the log with environment, client folder, version and file hashes
        // already on the first line: it is the report that closes a case without a screenshot.
        Log.Write(Ambiente.LinhaLog(LauncherConfig.Load().ServerHost, Paths.ClientDir,
            Ambiente.VersaoLocal(Paths.ClientDir),
            System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString(3)));
        Log.Write("Launcher started, client folder: " + Paths.ClientDir);

        // firewall rule: the elevated process creates the rule and exits, without touching
        // the launcher singleton. Before everything else.
        if (e.Args.Length == 1 && e.Args[0] == "--regra-firewall")
        {
            // Explicit shutdown mode keeps WPF running with no window open, until Shutdown passes
            // on the rule result as the exit code.
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            base.OnStartup(e);
            Shutdown(RegraFirewall.CriarElevado(Log.Write));
            return;
        }

        // This runs before the rename and update branches, so files left by an earlier self-update
        // are gone before any new update starts.
        ClientUpdater.CleanupOldSelf(Environment.ProcessPath);

        bool checarLista = e.Args.Any(a => string.Equals(a, "--check-list", StringComparison.OrdinalIgnoreCase));
        // --verify-files and --check-list both run in update-only mode.
        bool updateOnly = e.Args.Any(a => string.Equals(a, "--verify-files", StringComparison.OrdinalIgnoreCase))
            || checarLista
            || e.Args.Any(a => string.Equals(a, "--update-only", StringComparison.OrdinalIgnoreCase));

        // rename pass with priority: while the launcher still has the old name, send the
        // new one to operate first.
        if (NomeLauncher.EhAntigo(Environment.ProcessPath))
        {
            string? novoOrigem = NomeLauncher.PrepararNovo(Environment.ProcessPath, Log.Write);
            // When preparing the new name fails, or it cannot be started, filho is null and this
            // process goes on as the launcher under the old name.
            Process? filho = novoOrigem == null ? null : NomeLauncher.PassarAVez(novoOrigem, e.Args, Log.Write);
            if (filho != null)
            {
                Log.Write("rename: old name, opening WolfHunter.exe");
                ShutdownMode = ShutdownMode.OnExplicitShutdown;
                base.OnStartup(e);
                // --update-only waits for the new one and passes the code
                // through; a normal launcher leaves at once, without holding the folder.
                int saida = 0;
                if (updateOnly)
                {
                    // This blocks the UI thread on purpose, since there is no window in this mode
                    // and the caller wants the child's exit code.
                    filho.WaitForExit();
                    saida = filho.ExitCode;
                }
                Shutdown(saida);
                return;
            }
        }
        else
        {
            // new name already running: no rename pass, only sweeps the leftovers of the
            // old one, after migrating the config from the old user folder to the new one.
            NomeLauncher.MigrarConfig(Paths.OldUserDir, Paths.UserDir, Log.Write);
            string? self = Environment.ProcessPath;
            if (self != null && updateOnly)
            {
                // update-only: the cleanup runs here, before the result.
                NomeLauncher.LimparAntigo(self, Log.Write);
                NomeLauncher.RenomearNoPainel(self, Log.Write);
            }
            else if (self != null)
            {
                // The cleanup runs in the background so the window is not held up; the task is
                // kept in NomeLauncher.Limpeza so it can be awaited elsewhere.
                NomeLauncher.Limpeza = Task.Run(() =>
                {
                    NomeLauncher.LimparAntigo(self, Log.Write);
                    NomeLauncher.RenomearNoPainel(self, Log.Write);
                });
            }
        }

        if (updateOnly)
        {
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            base.OnStartup(e);
            string? url = LauncherConfig.Load().EffectiveUpdateUrl;
            int saida;
            if (url == null)
            {
                Log.Write("update-only: AutoUpdate off or no UpdateUrl/ApiUrl");
                saida = 2;
            }
            else if (checarLista)
            {
                // read-only check: without repair.
                var cron = Stopwatch.StartNew();
                // Task.Run keeps the async work off the dispatcher thread, so the blocking
                // GetResult cannot deadlock on a captured context.
                ListCheckResult check = Task.Run(() => new ClientUpdater(url, Paths.ClientDir,
                    Environment.ProcessPath).CheckListAsync(TimeSpan.FromSeconds(5)))
                    .GetAwaiter().GetResult();
                Log.Write($"check-list: {check.Kind} - {check.Message} [{cron.ElapsedMilliseconds} ms]");
                // Exit codes: 10 = newer version on the server, 2 = offline, also used when no
                // update URL is set, 1 = refused, 0 = up to date or any other result.
                saida = check.Kind switch
                {
                    ListCheck.Newer => 10,
                    ListCheck.Unreached => 2,
                    ListCheck.Unavailable => 1,
                    _ => 0,
                };
            }
            else
            {
                var updater = new ClientUpdater(url, Paths.ClientDir, Environment.ProcessPath,
                    m => Log.Write("update: " + m))
                {
                    // --verify-files also runs the slow full per-file hash pass.
                    FullVerify = e.Args.Any(a => string.Equals(a, "--verify-files", StringComparison.OrdinalIgnoreCase)),
                };
                var cron = Stopwatch.StartNew();
                // As with the list check, the work runs on the pool so the synchronous wait does
                // not deadlock.
                UpdateResult r = Task.Run(() => updater.RunAsync()).GetAwaiter().GetResult();
                Log.Write($"update-only: {r.Outcome} ({r.ExitCode}) {r.Message} [{cron.ElapsedMilliseconds} ms, verified={r.Verified}, repaired={r.Repaired}]");
                if (updater.SignedRenameShortcuts && Environment.ProcessPath != null)
                {
                    NomeLauncher.RenomearAtalhos(Environment.ProcessPath, Log.Write);
                }
                saida = r.ExitCode;
            }
            Shutdown(saida);
            return;
        }

        // single instance: only here, after handling check-list/update-only.
        if (!InstanciaUnica.TentarPegar(AppContext.BaseDirectory, InstanciaUnica.EsperaPadrao))
        {
            Log.Write("single instance: another launcher is open in this folder - leaving");
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            base.OnStartup(e);
            // if the one already on screen is the launcher itself, pull its window to the foreground
            // instead of only exiting without saying anything.
            if (!InstanciaUnica.MostrarOJaAberto(Environment.ProcessPath, Log.Write))
            {
                // The language is set here because this path shows a message without ever building
                // the main window.
                Idioma.Definir(UserSettings.Load().Language);   // unica janela normal que avisa sem abrir o launcher: la o proprio idioma
                MessageBox.Show(Idioma.T("already.open"), "WolfHunter", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            Shutdown();
            return;
        }

        base.OnStartup(e);

        // Handled = true keeps the launcher open after an unexpected UI error; the error is logged
        // and shown, not fatal.
        DispatcherUnhandledException += (_, args) =>
        {
            Log.Error("UNHANDLED: " + args.Exception);
            MessageBox.Show(args.Exception.Message, "WolfHunter", MessageBoxButton.OK, MessageBoxImage.Error);
            args.Handled = true;
        };

        MainWindow = new MainWindow();
        MainWindow.Show();
    }
}
