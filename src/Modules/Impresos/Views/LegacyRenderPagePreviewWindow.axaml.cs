/*
 * Shows one already-rendered legacy page in a window. The constructor picks a
 * pixels-per-millimetre scale from the page width, sizes a white canvas to the page, builds the
 * layout and then calls Render. Render clears the canvas, draws the page outline and turns each
 * page command into Avalonia text or shapes through AddText, AddLine and AddRect. Those helpers
 * all multiply millimetre coordinates by that same scale. Render finally fills a side panel with
 * the file, page, paper and scale details.
 */
using System;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

using SolvaDor.Modules.Impresos.Renderers;
using SolvaDor.Shared.I18n;

namespace SolvaDor.Modules.Impresos.Views;

public sealed class LegacyRenderPagePreviewWindow : Window
{
    private readonly LegacyRenderPage _page;
    private readonly string _path;
    private readonly double _scale;
    private readonly Canvas _canvas;
    private readonly TextBlock _info;

    public LegacyRenderPagePreviewWindow(LegacyRenderPage page, string path, string titleSuffix = "v15 Access runtime")
    {
        _page = page;
        _path = path;
        // Computed before anything else because the canvas size below and every drawn element are
        // derived from it.
        _scale = CalcularEscala(page.WidthMm);

        Title = LanguageService.T("Impresos.Visor.Titulo", "Vista previa del impreso") + " - " + titleSuffix;
        Width = 1240;
        Height = 900;
        MinWidth = 1000;
        MinHeight = 700;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        _canvas = new Canvas
        {
            Width = page.WidthMm * _scale,
            Height = page.HeightMm * _scale,
            Background = Brushes.White,
            Margin = new Thickness(24)
        };

        _info = new TextBlock
        {
            FontFamily = new FontFamily("Consolas"),
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(12)
        };

        Content = BuildLayout();
        Render();
    }

    private Control BuildLayout()
    {
        var closeButton = new Button
        {
            Content = "Cerrar",
            MinWidth = 90,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(8)
        };
        closeButton.Click += (_, _) => Close();

        var title = new TextBlock
        {
            Text = "Vista previa legacy ejecutada - v15 Access runtime",
            FontSize = 18,
            FontWeight = FontWeight.SemiBold,
            Margin = new Thickness(4, 0, 4, 8),
            VerticalAlignment = VerticalAlignment.Center
        };

        // The close button is docked right and added first, so the title, as the last child, fills
        // the remaining width.
        var top = new DockPanel { Margin = new Thickness(10) };
        DockPanel.SetDock(closeButton, Dock.Right);
        top.Children.Add(closeButton);
        top.Children.Add(title);

        var render = new Border
        {
            Background = new SolidColorBrush(Color.FromRgb(226, 232, 240)),
            Child = new ScrollViewer { Content = _canvas }
        };

        var info = new Border
        {
            BorderBrush = new SolidColorBrush(Color.FromRgb(203, 213, 225)),
            BorderThickness = new Thickness(1),
            Background = Brushes.White,
            Child = new ScrollViewer { Content = _info }
        };

        // The preview column takes three quarters of the width and the information panel the
        // remaining quarter.
        var center = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("3*,*"),
            Margin = new Thickness(0, 0, 10, 10)
        };

        Grid.SetColumn(render, 0);
        Grid.SetColumn(info, 1);

        center.Children.Add(render);
        center.Children.Add(info);

        var root = new DockPanel();
        // The header is docked to the top; the grid, added last, fills the rest of the window.
        DockPanel.SetDock(top, Dock.Top);
        root.Children.Add(top);
        root.Children.Add(center);

        return root;
    }

    private void Render()
    {
        // Clearing first lets Render run again without stacking duplicate shapes.
        _canvas.Children.Clear();

        // Frames the whole page from the origin so the paper edge is visible on the canvas.
        AddRect(0.0, 0.0, _page.WidthMm, _page.HeightMm, Brushes.Black, 0.25);

        foreach (var command in _page.Commands)
        {
            switch (command.Type)
            {
                case LegacyRenderCommandType.Text:
                    // The font size is clamped to the range 4.5 to 14, so a command with size 20
                    // draws at 14. Bit 0 of StyleBits selects semi-bold.
                    AddText(command.Text, command.Xmm, command.Ymm, Math.Max(4.5, Math.Min(14.0, command.FontSize)), (command.StyleBits & 1) != 0);
                    break;
                case LegacyRenderCommandType.Line:
                    AddLine(command.Xmm, command.Ymm, command.X2mm, command.Y2mm);
                    break;
                case LegacyRenderCommandType.Rectangle:
                    // Min and Abs accept corners in either order: a command from (50,40) to
                    // (10,20) draws at (10,20) with a size of 40 x 20 mm.
                    AddRect(Math.Min(command.Xmm, command.X2mm), Math.Min(command.Ymm, command.Y2mm), Math.Abs(command.X2mm - command.Xmm), Math.Abs(command.Y2mm - command.Ymm), Brushes.Black, 0.25);
                    break;
                case LegacyRenderCommandType.Image:
                    // Images are not loaded; a dark gray frame only marks their area, anchored at
                    // the first corner as given.
                    AddRect(command.Xmm, command.Ymm, Math.Abs(command.X2mm - command.Xmm), Math.Abs(command.Y2mm - command.Ymm), Brushes.DarkGray, 0.25);
                    break;
            }
        }

        _info.Text = BuildInfoText();
    }

    private string BuildInfoText()
    {
        // Numbers use the current culture, with the page size rounded to whole millimetres and the
        // scale to at most two decimals.
        return $"Impreso legacy - ejecución v15 Access\n" +
               $"===================================\n\n" +
               $"Archivo:\n{_path}\n\n" +
               $"Página : {_page.PageNumber}\n" +
               $"Papel  : {_page.WidthMm.ToString("0", System.Globalization.CultureInfo.CurrentCulture)} x {_page.HeightMm.ToString("0", System.Globalization.CultureInfo.CurrentCulture)} mm\n" +
               $"Escala : {_scale.ToString("0.##", System.Globalization.CultureInfo.CurrentCulture)} px/mm\n" +
               $"Comandos renderizados: {_page.Commands.Count}\n\n" +
               $"Render: LegacyImpresoExecutionService + AccessImpresoDataProvider\n" +
               $"Impreso: {System.IO.Path.GetFileName(_path)}";
    }

    /// <summary>
    /// Wider pages get a smaller scale. A 210 mm page (A4 portrait) gives 3.25 px/mm, a 682.5 px
    /// wide canvas, while 297 mm gives 2.55 px/mm, about 757 px.
    /// </summary>
    private static double CalcularEscala(double widthMm)
    {
        if (widthMm >= 290) return 2.55;
        if (widthMm >= 250) return 2.85;
        return 3.25;
    }

    private void AddText(string text, double xMm, double yMm, double fontSize, bool bold = false)
    {
        // Null text becomes empty. The font size is applied as given and is not multiplied by the
        // scale.
        var tb = new TextBlock
        {
            Text = text ?? string.Empty,
            FontSize = fontSize,
            FontWeight = bold ? FontWeight.SemiBold : FontWeight.Normal,
            Foreground = Brushes.Black
        };
        Canvas.SetLeft(tb, xMm * _scale);
        Canvas.SetTop(tb, yMm * _scale);
        _canvas.Children.Add(tb);
    }

    private void AddLine(double x1Mm, double y1Mm, double x2Mm, double y2Mm)
    {
        // The stroke stays a fixed 1 px at every scale.
        var line = new Avalonia.Controls.Shapes.Line
        {
            StartPoint = new Point(x1Mm * _scale, y1Mm * _scale),
            EndPoint = new Point(x2Mm * _scale, y2Mm * _scale),
            Stroke = Brushes.Black,
            StrokeThickness = 1
        };
        _canvas.Children.Add(line);
    }

    private void AddRect(double xMm, double yMm, double widthMm, double heightMm, IBrush stroke, double thick)
    {
        // Negative sizes are clamped to zero, and the stroke is at least 1 px. At 3.25 px/mm a
        // 0.25 mm stroke would be about 0.81 px, so it draws at 1 px.
        var rect = new Avalonia.Controls.Shapes.Rectangle
        {
            Width = Math.Max(0, widthMm) * _scale,
            Height = Math.Max(0, heightMm) * _scale,
            Stroke = stroke,
            StrokeThickness = Math.Max(1, thick * _scale),
            Fill = Brushes.Transparent
        };
        Canvas.SetLeft(rect, xMm * _scale);
        Canvas.SetTop(rect, yMm * _scale);
        _canvas.Children.Add(rect);
    }
}
