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

    private readonly LauncherConfig _config = LauncherConfig.Load();
    private readonly LauncherApi _api;
    private UpdateResult? _atualizacao;
    private bool _bloqueado;

    private string ConfigXfs => Path.Combine(Paths.ClientDir, ConfigPadrao.Arquivo);

    public MainWindow()
    {
        InitializeComponent();
        _api = new LauncherApi(_config.ApiUrl ?? "");
        var s = UserSettings.Load();
        Idioma.Definir(s.Language);
        Usuario.Text = s.Username;
        Lembrar.IsChecked = s.RememberPassword;
        if (s.RememberPassword) Senha.Password = s.Password;
        AplicarTextos();
        RotuloAmbiente.Text = Ambiente.Rotulo(_config.ServerHost, Ambiente.VersaoLocal(Paths.ClientDir), Paths.ClientDir);
        Closed += (_, _) => InstanciaUnica.Soltar();
        Loaded += async (_, _) =>
        {
            await Task.WhenAll(StatusAsync(), NoticiasAsync(), FundoAsync(), AtualizarAsync());
        };
    }

    private void AplicarTextos()
    {
        NoticiasTitulo.Text = Idioma.T("news");
        UsuarioRotulo.Text = Idioma.T("user");
        SenhaRotulo.Text = Idioma.T("password");
        Lembrar.Content = Idioma.T("remember");
        Jogar.Content = Idioma.T("play");
        Reenviar.Content = Idioma.T("email.resend");
    }

    private async Task StatusAsync()
    {
        var sonda = ServerProbe.CheckAsync(_config.ServerHost, _config.GatewayPort, _config.ChannelPort);
        ServerStatus? s = await _api.StatusAsync();
        var (gateway, canal) = await sonda;
        string Porta(bool aberta) => Idioma.T(aberta ? "port.open" : "port.closed");
        StatusTexto.Text = (s is null ? Idioma.T("status.unknown") : string.Format(Idioma.T("status"), s.Name, s.Online))
            + string.Format(Idioma.T("status.ports"), Porta(gateway), Porta(canal));
    }

    private async Task NoticiasAsync() => Noticias.ItemsSource = (await _api.NewsAsync())?.Items;

    private async Task FundoAsync()
    {
        byte[]? png = await _api.BackgroundAsync();
        if (png is null) return;
        try
        {
            var img = new BitmapImage();
            img.BeginInit();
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
        if (url is null) return;
        AtualizacaoTexto.Text = Idioma.T("update.checking");
        var progresso = new Progress<string>(m => AtualizacaoTexto.Text = m);
        var updater = new ClientUpdater(url, Paths.ClientDir, Environment.ProcessPath!,
            m => { Log.Write("update: " + m); ((IProgress<string>)progresso).Report(m); });
        UpdateResult r = await Task.Run(() => updater.RunAsync());
        Log.Write($"update: {r.Outcome} ({r.ExitCode}) {r.Message} [verified={r.Verified}, repaired={r.Repaired}]");
        _atualizacao = r;
        AtualizacaoTexto.Text = r.Message;
        if (r.Outcome == UpdateOutcome.UpdatedRestart && Environment.ProcessPath is { } exe)
        {
            // the new exe waits for the lock (InstanciaUnica.EsperaPadrao)
            InstanciaUnica.Soltar();
            Process.Start(new ProcessStartInfo(exe) { UseShellExecute = false, WorkingDirectory = Paths.ClientDir });
            Application.Current.Shutdown();
            return;
        }
        if (r.Blocking)
        {
            _bloqueado = true;
            Jogar.IsEnabled = false;
            Mensagem.Text = r.Message;
        }
        if (updater.SignedRenameShortcuts && Environment.ProcessPath is { } self)
            _ = Task.Run(() => NomeLauncher.RenomearAtalhos(self, Log.Write));
    }

    private async void Jogar_Click(object sender, RoutedEventArgs e)
    {
        string usuario = Usuario.Text.Trim(), senha = Senha.Password;
        if (usuario.Length == 0 || senha.Length == 0)
        {
            Mensagem.Text = Idioma.T("login.empty");
            return;
        }
        Jogar.IsEnabled = false;
        Reenviar.Visibility = Visibility.Collapsed;
        Mensagem.Text = Idioma.T("login.wait");
        try
        {
            ApiResult r = _atualizacao is { } a
                ? await _api.LoginAsync(usuario, senha, new ClientAttestation(Ambiente.VersaoLocal(Paths.ClientDir) ?? "",
                    VersaoLauncher, a.Verified, a.Repaired, Ambiente.ShaCurto(Path.Combine(Paths.ClientDir, "steam_api.dll")) ?? "",
                    Ambiente.Codigo(_config.ServerHost)))
                : await _api.LoginAsync(usuario, senha);
            if (r.Ok)
            {
                var s = UserSettings.Load();
                s.Username = usuario;
                s.RememberPassword = Lembrar.IsChecked == true;
                s.Password = s.RememberPassword ? senha : "";
                s.Save();
                Mensagem.Text = "";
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
        ApiResult r = await _api.ResendEmailAsync(Usuario.Text.Trim(), Senha.Password);
        Mensagem.Text = r.Ok ? Idioma.T("email.resent") : r.Error ?? "";
    }

    private async Task JogoAsync(string usuario)
    {
        bool firewall = RegraFirewall.Existe() || await Task.Run(RegraFirewall.Pedir);
        Func<int, int, bool> resolucaoOk = ResolucaoOk;
        var maquina = new Lazy<PresetGrafico.Maquina>(Maquina);
        ConfigPadrao.Garantir(Paths.ClientDir, Paths.PlayerConfig, resolucaoOk).ForEach(Log.Write);
        PresetGrafico.PrimeiroAcesso(Paths.ClientDir, Paths.PresetMarker, () => maquina.Value, resolucaoOk).ForEach(Log.Write);
        string? placa = maquina.Value.Placas.OrderByDescending(p => p.VramBytes).FirstOrDefault()?.Nome;
        await _api.DiagAsync(usuario, "abrir", Diagnostico.Abrir(VersaoLauncher, Ambiente.VersaoLocal(Paths.ClientDir),
            Ambiente.ShaCurto(Path.Combine(Paths.ClientDir, "steam_api.dll")), Ambiente.Codigo(_config.ServerHost),
            _atualizacao?.Verified ?? false, _atualizacao?.Repaired ?? 0, firewall,
            ConfigPadrao.Ler(ConfigXfs), ConfigPadrao.Video(ConfigXfs), placa));

        Process jogo;
        try
        {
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
        WindowState = WindowState.Minimized;
        var inicio = Stopwatch.StartNew();
        await jogo.WaitForExitAsync();
        Log.Write($"play: client exited with {jogo.ExitCode}");
        if (ConfigPadrao.Salvar(Paths.ClientDir, Paths.PlayerConfig) is { } salvo) Log.Write(salvo);
        await _api.DiagAsync(usuario, "fechar", Diagnostico.Fechar(jogo.ExitCode, inicio.Elapsed.TotalMinutes,
            ConfigPadrao.Ler(ConfigXfs), Diagnostico.LerWtnet(Paths.ClientDir)));
        jogo.Dispose();
        Mensagem.Text = "";
        WindowState = WindowState.Normal;
        Activate();
    }

    // The machine for the graphics preset: video cards (WMI), RAM and the screen's current mode.
    private static PresetGrafico.Maquina Maquina()
    {
        var placas = new List<PresetGrafico.Placa>();
        try
        {
            using var busca = new ManagementObjectSearcher("SELECT Name, AdapterRAM FROM Win32_VideoController");
            foreach (var o in busca.Get())
                using (o) placas.Add(new(o["Name"] as string ?? "?", Convert.ToInt64(o["AdapterRAM"] ?? 0L)));
        }
        catch (Exception ex) { Log.Warn("video cards: " + ex.Message); }
        var modo = NovoModo();
        EnumDisplaySettings(null, EnumCurrentSettings, ref modo);
        return new(placas, GC.GetGCMemoryInfo().TotalAvailableMemoryBytes, modo.dmPelsWidth, modo.dmPelsHeight);
    }

    // Whether the monitor offers that mode.
    private static bool ResolucaoOk(int largura, int altura)
    {
        var modo = NovoModo();
        for (int i = 0; EnumDisplaySettings(null, i, ref modo); i++)
            if (modo.dmPelsWidth == largura && modo.dmPelsHeight == altura) return true;
        return false;
    }

    private const int EnumCurrentSettings = -1;

    private static DEVMODE NovoModo() => new() { dmSize = (short)Marshal.SizeOf<DEVMODE>() };

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern bool EnumDisplaySettings(string? deviceName, int modeNum, ref DEVMODE devMode);

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DEVMODE
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string dmDeviceName;
        public short dmSpecVersion, dmDriverVersion, dmSize, dmDriverExtra;
        public int dmFields, dmPositionX, dmPositionY, dmDisplayOrientation, dmDisplayFixedOutput;
        public short dmColor, dmDuplex, dmYResolution, dmTTOption, dmCollate;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string dmFormName;
        public short dmLogPixels;
        public int dmBitsPerPel, dmPelsWidth, dmPelsHeight, dmDisplayFlags, dmDisplayFrequency;
        public int dmICMMethod, dmICMIntent, dmMediaType, dmDitherType, dmReserved1, dmReserved2, dmPanningWidth, dmPanningHeight;
    }
}
