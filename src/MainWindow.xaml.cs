using System.Windows;

namespace Fenviria.Launcher;

/// <summary>The launcher's window: the frame art with BrasasLobo, and the panel.</summary>
public partial class MainWindow : Window
{
    private readonly LauncherConfig _config = LauncherConfig.Load();

    public MainWindow()
    {
        InitializeComponent();
        RotuloAmbiente.Text = Ambiente.Rotulo(_config.ServerHost, Ambiente.VersaoLocal(Paths.ClientDir), Paths.ClientDir);
        Closed += (_, _) => InstanciaUnica.Soltar();
    }
}
