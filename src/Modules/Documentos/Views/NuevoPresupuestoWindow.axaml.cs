/*
 * A fixed-size dialog that records a freehand signature drawn with the left pointer button and
 * closes with the drawing as encoded image bytes. A press starts a new Polyline, which goes into
 * _trazos and onto the canvas. Each move while the button is held adds a point to that line. A
 * release, or a move seen with the button up, ends the line. Borrar removes every line and shows
 * the hint text again. Cancelar closes with null; Aceptar closes with bytes only once at least one
 * line exists.
 */
using System.Collections.Generic;
using System.IO;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Layout;
using Avalonia.Media.Imaging;

namespace SolvaDor.Modules.Documentos.Views;

public sealed class FirmaDocumentoWindow : Window
{
    /// <summary>
    /// The canvas size in layout units is also the pixel size of the rendered bitmap at 96 DPI, so
    /// each unit becomes one pixel.
    /// </summary>
    private const int LienzoAncho = 480;
    private const int LienzoAlto = 220;

    private readonly Canvas _lienzo;
    private readonly TextBlock _placeholder;
    /// <summary>
    /// Lines are tracked here as well as on the canvas, so Borrar can remove them without removing
    /// the placeholder, and Aceptar can use the count to tell whether anything was drawn.
    /// </summary>
    private readonly List<Avalonia.Controls.Shapes.Polyline> _trazos;
    /// <summary>
    /// The line that moves extend; null between lines.
    /// </summary>
    private Avalonia.Controls.Shapes.Polyline? _trazoActual;
    private bool _dibujando;

    public FirmaDocumentoWindow()
    {
        _trazos = new List<Avalonia.Controls.Shapes.Polyline>();
        Title = "Firmar documento";
        Width = 520;
        Height = 370;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = Brushes.White;

        var titulo = new TextBlock
        {
            Text = "Firme en el recuadro con el ratón o el dedo",
            FontSize = 14,
            FontWeight = FontWeight.Bold
        };

        _placeholder = new TextBlock
        {
            Text = "Firme aquí",
            Foreground = Brushes.LightGray,
            FontSize = 20,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            IsHitTestVisible = false
        };

        _lienzo = new Canvas
        {
            Width = LienzoAncho,
            Height = LienzoAlto,
            Background = Brushes.White
        };
        _lienzo.Children.Add(_placeholder);
        // The offsets place the placeholder at left (480-80)/2 = 200 and top (220-30)/2 = 95.
        Canvas.SetLeft(_placeholder, (LienzoAncho - 80) / 2.0);
        Canvas.SetTop(_placeholder, (LienzoAlto - 30) / 2.0);

        _lienzo.PointerPressed += Lienzo_PointerPressed;
        _lienzo.PointerMoved += Lienzo_PointerMoved;
        _lienzo.PointerReleased += Lienzo_PointerReleased;

        var borde = new Border
        {
            BorderBrush = Brushes.Gray,
            BorderThickness = new Thickness(1),
            Background = Brushes.White,
            Child = _lienzo
        };

        var botonBorrar = new Button { Content = "Borrar" };
        botonBorrar.Click += (_, _) => Borrar();

        var botonCancelar = new Button { Content = "Cancelar", Width = 100, Height = 32 };
        // A null result tells the caller that no signature was given.
        botonCancelar.Click += (_, _) => Close(null);

        var botonAceptar = new Button
        {
            Content = "Aceptar",
            Width = 100,
            Height = 32,
            Background = new SolidColorBrush(Color.Parse("#2563EB")),
            Foreground = Brushes.White
        };
        botonAceptar.Click += (_, _) => Aceptar();

        Content = new Border
        {
            Padding = new Thickness(16),
            Child = new StackPanel
            {
                Spacing = 10,
                Children =
                {
                    titulo,
                    borde,
                    new StackPanel
                    {
                        Orientation = Orientation.Horizontal,
                        Spacing = 8,
                        Children = { botonBorrar }
                    },
                    new StackPanel
                    {
                        Orientation = Orientation.Horizontal,
                        Spacing = 8,
                        HorizontalAlignment = HorizontalAlignment.Right,
                        Children = { botonCancelar, botonAceptar }
                    }
                }
            }
        };
    }

    private void Lienzo_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Only the left button starts a line; other buttons leave the canvas as it is.
        if (!e.GetCurrentPoint(_lienzo).Properties.IsLeftButtonPressed)
            return;

        // Once hidden, the placeholder stays hidden until Borrar, so it never shows up in the
        // rendered image.
        _placeholder.IsVisible = false;
        _dibujando = true;

        var punto = e.GetPosition(_lienzo);

        // Each press starts a separate line, so lifting the pointer and pressing again leaves a
        // gap instead of joining the strokes.
        _trazoActual = new Avalonia.Controls.Shapes.Polyline
        {
            Stroke = Brushes.Black,
            StrokeThickness = 2.5,
            StrokeLineCap = PenLineCap.Round,
            StrokeJoin = PenLineJoin.Round,
            Points = new List<Point> { punto }
        };
        _trazos.Add(_trazoActual);
        _lienzo.Children.Add(_trazoActual);

        e.Handled = true;
    }

    private void Lienzo_PointerMoved(object? sender, PointerEventArgs e)
    {
        if (!_dibujando || _trazoActual == null)
            return;

        // This ends the line when a move arrives with the button already up and no release has
        // closed it; the move's point is not added.
        if (!e.GetCurrentPoint(_lienzo).Properties.IsLeftButtonPressed)
        {
            _dibujando = false;
            _trazoActual = null;
            return;
        }

        var punto = e.GetPosition(_lienzo);
        // The points are copied into a new list that is then assigned, so Points is set again on
        // every move; the copy grows by one point each time.
        var puntos = new List<Point>(_trazoActual.Points ?? new List<Point>()) { punto };
        _trazoActual.Points = puntos;

        e.Handled = true;
    }

    /// <summary>
    /// The finished line stays in _trazos and on the canvas; only the drawing state is cleared.
    /// </summary>
    private void Lienzo_PointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        _dibujando = false;
        _trazoActual = null;
        e.Handled = true;
    }

    private void Borrar()
    {
        // Only the recorded lines are removed; the placeholder stays a child of the canvas.
        foreach (var trazo in _trazos)
            _lienzo.Children.Remove(trazo);

        _trazos.Clear();
        // Resetting the state keeps a move after clearing from extending a removed line.
        _trazoActual = null;
        _dibujando = false;
        _placeholder.IsVisible = true;
    }

    private void Aceptar()
    {
        // With nothing drawn, Aceptar does nothing and the window stays open.
        if (_trazos.Count == 0)
            return;

        using var render = new RenderTargetBitmap(new PixelSize(LienzoAncho, LienzoAlto), new Vector(96, 96));
        // The white canvas background is part of the render, so the image has no transparent
        // areas.
        render.Render(_lienzo);

        using var ms = new MemoryStream();
        render.Save(ms);
        // The byte array is the window's result; the stream and bitmap are disposed when the
        // method returns.
        Close(ms.ToArray());
    }
}
