using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace Fenviria.Launcher;

public sealed class BrasasLobo : FrameworkElement
{
    // painel do frame (imagem 822x652): fora dele eh a franja pintada - brasas sobre
    // a franja, jamais sobre o painel.
    private static readonly Rect Painel = new(64, 108, 532, 466);
    // recorte do lobo R.
    private static readonly Rect LoboR = new(598, 0, 224, 580);
    /// <summary>
    /// The anchor sits in the 822x652 frame space: 66+650 = 716 and 2+188 = 190, the point the bite
    /// zoom grows from.
    /// </summary>
    private const double AnchorX = 66.0 + 650, AnchorY = 2.0 + 188;   // laco do lobo R = 716, 190
    private const double EyeX = 650.0 + 73, EyeY = 92.0;
    private const int Count = 50;

    private readonly Geometry _fora;
    private readonly DispatcherTimer _timer = new(DispatcherPriority.Render) { Interval = TimeSpan.FromMilliseconds(33) };
    private readonly Random _rnd = new();
    /// <summary>
    /// Each array holds X, Y, VX, VY, age, life and radius; Passo and OnRender use these by index,
    /// so the order must stay.
    /// </summary>
    private readonly List<double[]> _brasas = new();   // X, Y, VX, VY, Idade, Vida, Raio
    private ImageSource? _lobo;
    private Brush? _maskX, _maskY;
    private int _t;
    /// <summary>
    /// At the 33 ms timer, 31 frames is about one second of bite.
    /// </summary>
    private int _bote = -1;                 // -1 parado; senao quadro do bote (0..30)
    private int _proximoBote = 75;          // o primeiro bote vem antes que pareca estatico

    public BrasasLobo()
    {
        // The frame with the panel cut out; every drawing is clipped to it, so nothing ever covers
        // the panel.
        _fora = new CombinedGeometry(GeometryCombineMode.Exclude,
            new RectangleGeometry(new Rect(0, 0, 822, 652)), new RectangleGeometry(Painel));
        _fora.Freeze();
        _timer.Tick += (_, _) => Passo();
        Loaded += (_, _) => { CarregarLobo(); _timer.Start(); };
        Unloaded += (_, _) => _timer.Stop();
    }

    private void CarregarLobo()
    {
        try
        {
            var cortado = new CroppedBitmap(new BitmapImage(new Uri("pack://application:,,,/Assets/launcher_caca.png")),
                new Int32Rect((int)LoboR.X, (int)LoboR.Y, (int)LoboR.Width, (int)LoboR.Height));
            cortado.Freeze();
            _lobo = cortado;
            // mascaras de borda com 36px fixos: somem a borda esquerda e a de baixo do recorte.
            double gx = 36.0 / LoboR.Width, gy = 36.0 / LoboR.Height;
            _maskX = new LinearGradientBrush(new GradientStopCollection
            {
                new GradientStop(Colors.Transparent, 0), new GradientStop(Colors.Black, gx), new GradientStop(Colors.Black, 1)
            }, 0);
            _maskY = new LinearGradientBrush(new GradientStopCollection
            {
                new GradientStop(Colors.Black, 0), new GradientStop(Colors.Black, 1 - gy), new GradientStop(Colors.Transparent, 1)
            }, 90);
            _maskX.Freeze();
            _maskY.Freeze();
        }
        catch (Exception e)
        {
            Log.Warn("animation: art did not load: " + e.Message);   // sem a arte, segue sem o lobo
        }
    }

    private double[] NovaBrasa()
    {
        double r = _rnd.NextDouble();
        double x, y;
        if (r < 0.42) { x = _rnd.Next(0, 70); y = _rnd.Next(560, 652); }          // rodape esquerdo
        else if (r < 0.80) { x = _rnd.Next(600, 822); y = _rnd.Next(560, 652); }  // rodape direito
        else { x = _rnd.Next(200, 380); y = _rnd.Next(88, 108); }                  // nascem na rachadura, sobem curto
        // VY is always negative, -0.7 to -2.3 px per frame, so embers only rise. Life is 60 to 169
        // frames, about 2 to 5.6 s.
        return [x, y, (_rnd.NextDouble() - 0.5) * 0.6, -(0.7 + _rnd.NextDouble() * 1.6), 0, _rnd.Next(60, 170), 1.2 + _rnd.NextDouble() * 2.2];
    }

    private void Passo()
    {
        // _t only counts while the window is visible, so bites and drift pause while it is
        // minimized.
        if (Window.GetWindow(this) is not Window janela || janela.WindowState == WindowState.Minimized || !janela.IsVisible)
        {
            return;                                      // sem CPU na bandeja/minimizado
        }
        _t++;
        if (_bote >= 0)
        {
            _bote++;
            if (_bote > 30)
            {
                _bote = -1;
                // 240 to 419 frames at 33 ms gives about 8 to 14 s between bites.
                _proximoBote = _t + _rnd.Next(240, 420);  // proximo bote em ~8-14s
            }
        }
        else if (_t >= _proximoBote)
        {
            _bote = 0;
        }
        // Going backwards lets RemoveAt run without skipping the next ember.
        for (int i = _brasas.Count - 1; i >= 0; i--)
        {
            var b = _brasas[i];
            b[0] += b[2] + 0.35 * Math.Sin((_t + b[5]) * 0.09);   // leve deriva de vento
            b[1] += b[3];
            b[4] += 1;
            if (b[4] >= b[5] || b[1] < -10)
            {
                _brasas.RemoveAt(i);
            }
        }
        // The pool is refilled to 50 every frame, so the count stays steady.
        while (_brasas.Count < Count)
        {
            _brasas.Add(NovaBrasa());
        }
        InvalidateVisual();
    }

    private static SolidColorBrush Cor(double a, byte r, byte g, byte b)
    {
        var c = new SolidColorBrush(Color.FromArgb((byte)Math.Clamp(a, 0, 255), r, g, b));
        c.Freeze();
        return c;
    }

    protected override void OnRender(DrawingContext dc)
    {
        // TUDO - lobo, brasa e glow - so existe na franja.
        dc.PushClip(_fora);
        // bote: a mordida sobe em 7 quadros e volta em 23, suavizada.
        double mordida = 0, esq = 0;
        if (_bote >= 0)
        {
            // Worked example: at frame 3, 3/7 ≈ 0.43, and the smoothstep below gives ≈ 0.40. From
            // frame 7 on it falls linearly to 0 at frame 30.
            mordida = _bote < 7 ? _bote / 7.0 : Math.Max(0, 1 - (_bote - 7) / 23.0);
            mordida = mordida * mordida * (3 - 2 * mordida);
            // The orange flash is strongest at the start of the bite and gone by frame 7.
            if (_bote < 7) esq = 1 - _bote / 7.0;
        }
        // zoom a partir do laco=(716,190), cresce com a mordida.
        double zoom = 1 + 0.12 * mordida;
        dc.PushClip(new RectangleGeometry(LoboR));
        dc.PushTransform(new ScaleTransform(zoom, zoom, AnchorX, AnchorY));
        // The wolf image is drawn only during a bite; at rest the wolf painted in the background
        // shows, and only the eye glows.
        if (mordida > 0 && _lobo is not null && _maskX is not null && _maskY is not null)
        {
            // mascaras suavizam a borda esquerda e a de baixo do recorte.
            dc.PushOpacityMask(_maskX);
            dc.PushOpacityMask(_maskY);
            dc.DrawImage(_lobo, LoboR);
            dc.Pop();
            dc.Pop();
        }

        // olho: o brilho pulsa e cresce com a mordida.
        double oBrilho = 9 + 3 * Math.Sin(_t * 0.15) + 14 * mordida;
        var gOlho = new RadialGradientBrush(Color.FromArgb((byte)(110 + 145 * mordida), 255, 150, 50), Color.FromArgb(0, 255, 90, 20));
        gOlho.Freeze();
        dc.DrawEllipse(gOlho, null, new Point(EyeX, EyeY), oBrilho, oBrilho);
        if (esq > 0)
        {
            dc.DrawRectangle(Cor(55 * esq, 255, 140, 60), null, LoboR);
        }

        dc.Pop();                                              // zoom do lobo
        dc.Pop();                                              // clip do lobo

        if (esq > 0)
        {
            dc.DrawRectangle(Cor(28 * esq, 255, 120, 40), null, new Rect(0, 0, 822, 652));
        }

        // sin(π·age/life) fades each ember in from 0, to full at half its life, and back to 0, so
        // none pops in or out.
        foreach (var b in _brasas)
        {
            double a = Math.Sin(Math.PI * b[4] / b[5]), raio = b[6];
            var pt = new Point(b[0], b[1]);
            dc.DrawEllipse(Cor(45 * a, 255, 120, 30), null, pt, raio * 2, raio * 2);   // halo
            dc.DrawEllipse(Cor(230 * a, 255, (byte)(150 + 80 * a), 60), null, pt, raio / 2, raio / 2);
        }

        dc.Pop();                                            // clip da franja
    }
}
