/*
 * Runs the launcher's main window. The constructor restores the saved user name, password and
 * language. Once the window has loaded, it fetches the server status, news and background image
 * and runs the client update check, all at once. Jogar_Click logs in, attaching an attestation
 * when an update result exists, saves the settings and hands off to JogoAsync. JogoAsync prepares
 * the firewall rule and config, starts the client, waits for it to exit and reports diagnostics. A
 * blocking update sets _bloqueado, which keeps Play disabled for the rest of the session. The
 * machine and monitor queries go through WMI and user32's EnumDisplaySettings.
 */
using System.Diagnostics;
using System.IO;
using System.Management;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media.Imaging;

namespace Fenviria.Launcher;

/// <summary>The launcher's window: the frame art with BrasasLobo, and the panel.</summary>
public partial class MainWindow : Window
{
    private static readonly string VersaoLauncher =
        typeof(MainWindow).Assembly.GetName().Version?.ToString(3) ?? "";

    /// <summary>
    /// Field initializers run before the constructor body, so the constructor can already read
    /// ApiUrl when it builds _api. Load falls back to defaults instead of throwing.
    /// </summary>
    private readonly LauncherConfig _config = LauncherConfig.Load();
    private readonly LauncherApi _api;
    /// <summary>
    /// Stays null until AtualizarAsync finishes, and stays null for good when no update URL is in
    /// effect. Jogar_Click uses it to choose between the attested login and the plain one.
    /// </summary>
    private UpdateResult? _atualizacao;
    /// <summary>
    /// Set only by a blocking update result. The finally block in Jogar_Click reads it, so Play
    /// stays off after every later login attempt.
    /// </summary>
    private bool _bloqueado;

    /// <summary>
    /// config.xfs inside the client folder; it is read for the opening and closing diagnostics.
    /// </summary>
    private string ConfigXfs => Path.Combine(Paths.ClientDir, ConfigPadrao.Arquivo);

    // The short hash of steam_api.dll on disk, for the login attestation and the diagnostics.
    private static string? SteamApiSha => Ambiente.ShaCurto(Path.Combine(Paths.ClientDir, "steam_api.dll"));

    public MainWindow()
    {
        InitializeComponent();
        _api = new LauncherApi(_config.ApiUrl ?? "");
        // The saved language is applied before AplicarTextos runs. A null or unknown language
        // falls back to the system language, then to Portuguese.
        var s = UserSettings.Load();
        Idioma.Definir(s.Language);
        Usuario.Text = s.Username;
        Lembrar.IsChecked = s.RememberPassword;
        // A password is restored only when it was saved with Remember checked. Otherwise
        // Jogar_Click stores an empty one.
        if (s.RememberPassword) Senha.Password = s.Password;
        Pais.ItemsSource = Countries.All;
        ModoJanela.IsChecked = LobbyJanela.Ligado(Paths.ClientDir);
        // The selection is set before the handler is attached at the next line. Otherwise
        // TrocarIdioma would fire during construction and save the settings again.
        IdiomaCombo.SelectedIndex = Array.IndexOf(Idioma.Codigos, Idioma.Atual);
        IdiomaCombo.SelectionChanged += (_, _) => TrocarIdioma();
        AplicarTextos();
        RotuloAmbiente.Text = Ambiente.Rotulo(_config.ServerHost, Ambiente.VersaoLocal(Paths.ClientDir), Paths.ClientDir);
        // Releases the single-instance lock when the window closes.
        Closed += (_, _) => InstanciaUnica.Soltar();
        Loaded += async (_, _) =>
        {
            // The four tasks start together on the UI thread and each awaits its own I/O, so a
            // slow news or update server does not hold back the status line or the background.
            await Task.WhenAll(StatusAsync(), NoticiasAsync(), FundoAsync(), AtualizarAsync());
        };
    }

    /// <summary>
    /// Reapplies every label through Idioma.T; it is called at start-up and after each language
    /// change. The status line is not set here: TrocarIdioma rebuilds it with StatusAsync.
    /// </summary>
    private void AplicarTextos()
    {
        NoticiasTitulo.Text = Idioma.T("news");
        UsuarioRotulo.Text = Idioma.T("user");
        SenhaRotulo.Text = Idioma.T("password");
        Lembrar.Content = Idioma.T("remember");
        Jogar.Content = Idioma.T("play");
        Reenviar.Content = Idioma.T("email.resend");
        AbrirCadastro.Content = Idioma.T("register");
        CadUsuarioRotulo.Text = Idioma.T("user");
        CadSenhaRotulo.Text = Idioma.T("password");
        ConviteRotulo.Text = Idioma.T("invite");
        PaisRotulo.Text = Idioma.T("country");
        EmailRotulo.Text = Idioma.T("email");
        Email2Rotulo.Text = Idioma.T("email2");
        Cadastrar.Content = Idioma.T("register.send");
        Voltar.Content = Idioma.T("back");
        ModoJanela.Content = Idioma.T("window");
        PresetRotulo.Text = Idioma.T("preset");
        PresetAuto.Content = Idioma.T("preset.auto");
        IdiomaRotulo.Text = Idioma.T("language");
        EnviarLogs.Content = Idioma.T("logs.send");
    }

    private void TrocarIdioma()
    {
        // The combo's items must be in Codigos order, because the selected index maps straight to
        // a code.
        string codigo = Idioma.Codigos[IdiomaCombo.SelectedIndex];
        Idioma.Definir(codigo);
        // Settings are reloaded from disk and only Language is changed, so the other stored fields
        // are written back as they were.
        var s = UserSettings.Load();
        s.Language = codigo;
        s.Save();
        AplicarTextos();
        // The status text is built from translated strings, so it is fetched again; the task is
        // not awaited.
        _ = StatusAsync();
    }

    private async Task StatusAsync()
    {
        // The port probe starts before the API call is awaited, so the two run at the same time.
        // The probe is awaited afterwards.
        var sonda = ServerProbe.CheckAsync(_config.ServerHost, _config.GatewayPort, _config.ChannelPort);
        ServerStatus? s = await _api.StatusAsync();
        var (gateway, canal) = await sonda;
        string Porta(bool aberta) => Idioma.T(aberta ? "port.open" : "port.closed");
        // Example: name "Fenviria", 12 online, gateway open and channel closed, in English, gives
        // "Fenviria: 12 players online · gateway open · channel closed". With no API answer, the
        // first part becomes "Server: status unknown".
        StatusTexto.Text = (s is null ? Idioma.T("status.unknown") : string.Format(Idioma.T("status"), s.Name, s.Online))
            + string.Format(Idioma.T("status.ports"), Porta(gateway), Porta(canal));
    }

    /// <summary>
    /// A null reply sets ItemsSource to null, which leaves the list empty.
    /// </summary>
    private async Task NoticiasAsync() => Noticias.ItemsSource = (await _api.NewsAsync())?.Items;

    private async Task FundoAsync()
    {
        byte[]? png = await _api.BackgroundAsync();
        // With no image, the background the XAML already shows stays in place.
        if (png is null) return;
        try
        {
            var img = new BitmapImage();
            img.BeginInit();
            // OnLoad decodes the whole image at EndInit, so the MemoryStream is not needed
            // afterwards. Freeze makes the bitmap read-only.
            img.CacheOption = BitmapCacheOption.OnLoad;
            img.StreamSource = new MemoryStream(png);
            img.EndInit();
            img.Freeze();
            Fundo.Source = img;
        }
        catch (Exception ex) { Log.Warn("background: not an image: " + ex.Message); }
    }

    private async Task AtualizarAsync()
    {
        string? url = _config.EffectiveUpdateUrl;
        // With AutoUpdate off or no URL, no check runs and _atualizacao stays null, so the login
        // goes without an attestation.
        if (url is null) return;
        AtualizacaoTexto.Text = Idioma.T("update.checking");
        // A Progress created on the UI thread posts each Report back to that thread, so the
        // updater can set AtualizacaoTexto while it runs on a pool thread.
        var progresso = new Progress<string>(m => AtualizacaoTexto.Text = m);
        var updater = new ClientUpdater(url, Paths.ClientDir, Environment.ProcessPath!,
            m => { Log.Write("update: " + m); ((IProgress<string>)progresso).Report(m); });
        // Task.Run moves the update work off the UI thread; the window stays responsive while
        // files are checked or downloaded.
        UpdateResult r = await Task.Run(() => updater.RunAsync());
        Log.Write($"update: {r.Outcome} ({r.ExitCode}) {r.Message} [verified={r.Verified}, repaired={r.Repaired}]");
        _atualizacao = r;
        AtualizacaoTexto.Text = r.Message;
        if (r.Outcome == UpdateOutcome.UpdatedRestart && Environment.ProcessPath is { } exe)
        {
            // the new exe waits for the lock (InstanciaUnica.EsperaPadrao)
            InstanciaUnica.Soltar();
            // The new exe starts from the client folder before this instance shuts down. The lock
            // was released just before, so the new exe can take it.
            Process.Start(new ProcessStartInfo(exe) { UseShellExecute = false, WorkingDirectory = Paths.ClientDir });
            Application.Current.Shutdown();
            return;
        }
        // Blocking means the installed version is below the server's minimum and the update did
        // not finish, so Play stays disabled and the reason is shown.
        if (r.Blocking)
        {
            _bloqueado = true;
            Jogar.IsEnabled = false;
            Mensagem.Text = r.Message;
        }
        // Shortcut renaming runs in the background and is not awaited; its messages go only to the
        // log.
        if (updater.SignedRenameShortcuts && Environment.ProcessPath is { } self)
            _ = Task.Run(() => NomeLauncher.RenomearAtalhos(self, Log.Write));
    }

    // The user name and password typed; null, with a message, when either is missing.
    private (string Usuario, string Senha)? Credenciais()
    {
        // Only the user name is trimmed; the password is taken exactly as typed.
        string usuario = Usuario.Text.Trim(), senha = Senha.Password;
        if (usuario.Length > 0 && senha.Length > 0) return (usuario, senha);
        Mensagem.Text = Idioma.T("login.empty");
        return null;
    }

    private async void Jogar_Click(object sender, RoutedEventArgs e)
    {
        // When Credenciais returns null it has already shown the message, so the handler just
        // returns.
        if (Credenciais() is not (string usuario, string senha)) return;
        // Disabling Play stops a second click during login. The finally block turns it back on
        // unless _bloqueado is set.
        Jogar.IsEnabled = false;
        Reenviar.Visibility = Visibility.Collapsed;
        Mensagem.Text = Idioma.T("login.wait");
        try
        {
            // The attestation carries the local client version (or ""), the launcher version, the
            // update's verified flag and repair count, the short hash of steam_api.dll (or "") and
            // the server's environment code.
            ApiResult r = _atualizacao is { } a
                ? await _api.LoginAsync(usuario, senha, new ClientAttestation(Ambiente.VersaoLocal(Paths.ClientDir) ?? "",
                    VersaoLauncher, a.Verified, a.Repaired, SteamApiSha ?? "",
                    Ambiente.Codigo(_config.ServerHost)))
                : await _api.LoginAsync(usuario, senha);
            if (r.Ok)
            {
                var s = UserSettings.Load();
                s.Username = usuario;
                s.RememberPassword = Lembrar.IsChecked == true;
                // With Remember unchecked, the saved password is cleared rather than left from an
                // earlier session.
                s.Password = s.RememberPassword ? senha : "";
                s.Save();
                Mensagem.Text = "";
                // JogoAsync is awaited inside the try, so Play stays disabled until the game
                // client exits.
                await JogoAsync(usuario);
            }
            else if (r.EmailPendente)
            {
                Mensagem.Text = string.Format(Idioma.T("email.pending"), r.EmailMascarado);
                Reenviar.Visibility = Visibility.Visible;
            }
            else Mensagem.Text = r.Error ?? "";
        }
        finally { Jogar.IsEnabled = !_bloqueado; }
    }

    private async void Reenviar_Click(object sender, RoutedEventArgs e)
    {
        // The fields are sent as typed, with no check for empty values; any complaint comes back
        // in r.Error.
        ApiResult r = await _api.ResendEmailAsync(Usuario.Text.Trim(), Senha.Password);
        Mensagem.Text = r.Ok ? Idioma.T("email.resent") : r.Error ?? "";
    }

    private async Task JogoAsync(string usuario)
    {
        // RegraFirewall.Existe is checked first, and elevation is asked for only when the rule is
        // missing. Pedir blocks until the elevated run exits, so it runs on a pool thread. The
        // result only feeds the diagnostics and does not stop the game from starting.
        bool firewall = RegraFirewall.Existe() || await Task.Run(RegraFirewall.Pedir);
        Func<int, int, bool> resolucaoOk = ResolucaoOk;
        // The Lazy lets PrimeiroAcesso's callback and the Resumo call at 343 share one WMI query.
        // Resumo always reads Value, so the query runs exactly once per launch.
        var maquina = new Lazy<PresetGrafico.Maquina>(Maquina);
        // Garantir and PrimeiroAcesso each return a list of messages, and every one is written to
        // the log.
        ConfigPadrao.Garantir(Paths.ClientDir, Paths.PlayerConfig, resolucaoOk).ForEach(Log.Write);
        PresetGrafico.PrimeiroAcesso(Paths.ClientDir, Paths.PresetMarker, () => maquina.Value, resolucaoOk).ForEach(Log.Write);
        // The "abrir" report is awaited before the client starts.
        await _api.DiagAsync(usuario, "abrir", Resumo(firewall, maquina.Value));

        Process jogo;
        try
        {
            // ClientExe comes from launcher.json. If the start throws, for example because the
            // file is missing, the error is shown and nothing else runs.
            jogo = Process.Start(new ProcessStartInfo(Path.Combine(Paths.ClientDir, _config.ClientExe))
                { UseShellExecute = false, WorkingDirectory = Paths.ClientDir })!;
        }
        catch (Exception ex)
        {
            Log.Error("play: client did not start: " + ex.Message);
            Mensagem.Text = string.Format(Idioma.T("play.failed"), ex.Message);
            return;
        }
        Log.Write($"play: client started (process {jogo.Id})");
        Mensagem.Text = Idioma.T("play.running");
        // The window stays minimized while the game runs and is restored at 368.
        WindowState = WindowState.Minimized;
        // The elapsed time gives the session minutes sent in the "fechar" report.
        var inicio = Stopwatch.StartNew();
        await jogo.WaitForExitAsync();
        Log.Write($"play: client exited with {jogo.ExitCode}");
        // After the client exits, ConfigPadrao.Salvar runs, and its message is logged only when it
        // is not null.
        if (ConfigPadrao.Salvar(Paths.ClientDir, Paths.PlayerConfig) is { } salvo) Log.Write(salvo);
        await _api.DiagAsync(usuario, "fechar", Diagnostico.Fechar(jogo.ExitCode, inicio.Elapsed.TotalMinutes,
            ConfigPadrao.Ler(ConfigXfs), Diagnostico.LerWtnet(Paths.ClientDir)));
        // ExitCode has already been read above; after Dispose it could no longer be read.
        jogo.Dispose();
        Mensagem.Text = "";
        WindowState = WindowState.Normal;
        Activate();
    }

    // The opening summary of Diagnostico, as of now.
    private Dictionary<string, object> Resumo(bool firewall, PresetGrafico.Maquina maquina) =>
        Diagnostico.Abrir(VersaoLauncher, Ambiente.VersaoLocal(Paths.ClientDir),
            SteamApiSha, Ambiente.Codigo(_config.ServerHost),
            _atualizacao?.Verified ?? false, _atualizacao?.Repaired ?? 0, firewall,
            ConfigPadrao.Ler(ConfigXfs), ConfigPadrao.Video(ConfigXfs),
            maquina.Placas.OrderByDescending(p => p.VramBytes).FirstOrDefault()?.Nome);

    private void AbrirCadastro_Click(object sender, RoutedEventArgs e) => MostrarCadastro(true);

    private void Voltar_Click(object sender, RoutedEventArgs e) => MostrarCadastro(false);

    /// <summary>
    /// Switches between the login and registration panels, and clears the message and the resend
    /// button in both directions.
    /// </summary>
    private void MostrarCadastro(bool cadastro)
    {
        Cadastro.Visibility = cadastro ? Visibility.Visible : Visibility.Collapsed;
        Login.Visibility = cadastro ? Visibility.Collapsed : Visibility.Visible;
        Mensagem.Text = "";
        Reenviar.Visibility = Visibility.Collapsed;
    }

    private async void Cadastrar_Click(object sender, RoutedEventArgs e)
    {
        Cadastrar.IsEnabled = false;
        try
        {
            // No check happens here: an unselected country is sent as null. Errors such as
            // mismatched e-mails can only come back in r.Error.
            ApiResult r = await _api.RegisterAsync(CadUsuario.Text.Trim(), CadSenha.Password, Convite.Text.Trim(),
                Pais.SelectedValue as string, Email.Text.Trim(), Email2.Text.Trim());
            // Example: on success with a pending e-mail, the message reads "Account created.
            // Confirm your e-mail: the confirmation went to …", with the masked address from the
            // reply.
            Mensagem.Text = !r.Ok ? r.Error ?? ""
                : r.EmailPendente ? Idioma.T("register.ok") + " " + string.Format(Idioma.T("email.pending"), r.EmailMascarado)
                : Idioma.T("register.ok");
        }
        finally { Cadastrar.IsEnabled = true; }
    }

    private async void EnviarLogs_Click(object sender, RoutedEventArgs e)
    {
        // Sending logs needs the credentials typed in the login panel, because they go with the
        // package.
        if (Credenciais() is not (string usuario, string senha)) return;
        EnviarLogs.IsEnabled = false;
        try
        {
            // The package is built on a pool thread because Resumo runs netsh
            // (RegraFirewall.Existe) and a WMI query (Maquina), and both block.
            var pacote = await Task.Run(() => EnvioLogs.Montar(Paths.ClientDir, Paths.LogFile, Resumo(RegraFirewall.Existe(), Maquina())));
            // An empty package sends no request at all.
            if (pacote.Vazio)
            {
                Mensagem.Text = Idioma.T("logs.empty");
                return;
            }
            ApiResult r = await _api.SendLogsAsync(usuario, senha, pacote);
            Log.Write(r.Ok ? "logs sent" : "logs not sent: " + r.Error);
            Mensagem.Text = r.Ok ? Idioma.T("logs.sent") : r.Error ?? "";
        }
        finally { EnviarLogs.IsEnabled = true; }
    }

    private void ModoJanela_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            LobbyJanela.Gravar(Paths.ClientDir, ModoJanela.IsChecked == true);
            Log.Write("window mode: " + (ModoJanela.IsChecked == true ? "on" : "off"));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Log.Warn("window mode not saved: " + ex.Message);
            Mensagem.Text = ex.Message;
            ModoJanela.IsChecked = LobbyJanela.Ligado(Paths.ClientDir);
        }
    }

    private async void Preset_Changed(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        int i = PresetCombo.SelectedIndex;
        // SelectedIndex is -1 when nothing is selected, so that change is ignored.
        if (i < 0) return;
        // Index 0 is Automatic, passed as null. Index i maps to Preset value i-1, so the combo's
        // other items must follow the enum's order. Example: i = 2 gives (Preset)1.
        PresetGrafico.Preset? escolha = i == 0 ? null : (PresetGrafico.Preset)(i - 1);
        // Escolher runs off the UI thread and gets Maquina and ResolucaoOk as delegates to call
        // while it works.
        var (preset, (w, h), erro) = await Task.Run(() =>
            PresetGrafico.Escolher(Paths.ClientDir, Paths.PresetMarker, escolha, Maquina, ResolucaoOk));
        Log.Write(erro is null ? $"preset: {preset} {w}x{h}" : "preset: " + erro);
        Mensagem.Text = erro is null ? string.Format(Idioma.T("preset.done"), preset, w, h)
                                     : string.Format(Idioma.T("preset.failed"), erro);
    }

    // The machine for the graphics preset: video cards (WMI), RAM and the screen's current mode.
    private static PresetGrafico.Maquina Maquina()
    {
        // If the WMI query fails, the list stays empty and Resumo reports no card name.
        var placas = new List<PresetGrafico.Placa>();
        try
        {
            using var busca = new ManagementObjectSearcher("SELECT Name, AdapterRAM FROM Win32_VideoController");
            // Each ManagementObject is disposed after use. A missing Name becomes "?" and a
            // missing AdapterRAM becomes 0.
            foreach (var o in busca.Get())
                using (o) placas.Add(new(o["Name"] as string ?? "?", Convert.ToInt64(o["AdapterRAM"] ?? 0L)));
        }
        catch (Exception ex) { Log.Warn("video cards: " + ex.Message); }
        // NovoModo sets dmSize, which EnumDisplaySettings needs before it fills the struct.
        var modo = NovoModo();
        // The return value is ignored, so if the call fails, width and height stay 0 in the
        // result.
        EnumDisplaySettings(null, EnumCurrentSettings, ref modo);
        return new(placas, GC.GetGCMemoryInfo().TotalAvailableMemoryBytes, modo.dmPelsWidth, modo.dmPelsHeight);
    }

    // Whether the monitor offers that mode.
    private static bool ResolucaoOk(int largura, int altura)
    {
        var modo = NovoModo();
        // Walks mode indexes from 0 until EnumDisplaySettings returns false. Any mode with the
        // same width and height counts, whatever its refresh rate or colour depth, so 1920x1080 at
        // 60 Hz or at 144 Hz both match.
        for (int i = 0; EnumDisplaySettings(null, i, ref modo); i++)
            if (modo.dmPelsWidth == largura && modo.dmPelsHeight == altura) return true;
        return false;
    }

    /// <summary>
    /// Win32's ENUM_CURRENT_SETTINGS, which asks for the mode now in use rather than an index into
    /// the list.
    /// </summary>
    private const int EnumCurrentSettings = -1;

    private static DEVMODE NovoModo() => new() { dmSize = (short)Marshal.SizeOf<DEVMODE>() };

    /// <summary>
    /// With CharSet.Unicode this binds to EnumDisplaySettingsW, so the two name fields marshal as
    /// 32 UTF-16 characters each. A null deviceName means the current display device.
    /// </summary>
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern bool EnumDisplaySettings(string? deviceName, int modeNum, ref DEVMODE devMode);

    /// <summary>
    /// The field order and sizes must match Win32's DEVMODEW exactly, because the native call
    /// writes into this memory.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DEVMODE
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string dmDeviceName;
        public short dmSpecVersion, dmDriverVersion, dmSize, dmDriverExtra;
        /// <summary>
        /// These four fields stand for the display side of DEVMODEW's union; they are the same size
        /// as the printer fields they overlay.
        /// </summary>
        public int dmFields, dmPositionX, dmPositionY, dmDisplayOrientation, dmDisplayFixedOutput;
        public short dmColor, dmDuplex, dmYResolution, dmTTOption, dmCollate;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string dmFormName;
        public short dmLogPixels;
        public int dmBitsPerPel, dmPelsWidth, dmPelsHeight, dmDisplayFlags, dmDisplayFrequency;
        public int dmICMMethod, dmICMIntent, dmMediaType, dmDitherType, dmReserved1, dmReserved2, dmPanningWidth, dmPanningHeight;
    }
}
