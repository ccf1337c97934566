/*
 * Shows a fixed-size modal form that collects a section, a document number and a date for one
 * client. It closes with a NuevoDocumentoClienteRequest, or with null when cancelled by button or
 * Escape. Two caller-supplied callbacks drive the number logic: one proposes the next number for a
 * section, the other tells whether a typed number is free in that section. The proposal is held in
 * _numeroSugerido, computed at construction, refreshed when the section box loses focus and again
 * on each accept attempt. The number box starts as "*", meaning use the proposal, and validation
 * messages go to a red line under the fields instead of closing the window.
 */
using System;
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Interactivity;
using Avalonia.Input;
using SolvaDor.Shared.I18n;

namespace SolvaDor.Modules.Documentos.Views;

public sealed class NuevoDocumentoWindow : Window
{
    private readonly string _codCliente;
    private readonly string _nombreCliente;
    /// <summary>
    /// Returns the next number for a section; it may throw, which SeguroObtenerSiguienteNumero
    /// turns into 0.
    /// </summary>
    private readonly Func<string, int> _obtenerSiguienteNumero;
    /// <summary>
    /// Answers whether a given number is unused within a section; only consulted for numbers typed
    /// by hand.
    /// </summary>
    private readonly Func<string, int, bool> _estaLibreElNumero;
    private readonly TextBox _seccionTextBox;
    private readonly TextBox _numeroTextBox;
    private readonly TextBlock _numeroSugeridoTextBlock;
    private readonly DatePicker _fechaPicker;
    private readonly TextBlock _avisoTextBlock;
    /// <summary>
    /// Current proposal for the section in the box; 0 or less means none could be obtained, which
    /// blocks accepting with "*".
    /// </summary>
    private int _numeroSugerido;

    public NuevoDocumentoWindow(
        string titulo,
        string codCliente,
        string nombreCliente,
        string seccionInicial,
        DateTime fechaSugerida,
        Func<string, int> obtenerSiguienteNumero,
        Func<string, int, bool> estaLibreElNumero)
    {
        _codCliente = codCliente?.Trim() ?? string.Empty;
        _nombreCliente = nombreCliente?.Trim() ?? string.Empty;
        _obtenerSiguienteNumero = obtenerSiguienteNumero;
        _estaLibreElNumero = estaLibreElNumero;

        Title = titulo;
        Width = 460;
        Height = 430;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = new SolidColorBrush(Color.Parse("#F3F4F6"));

        // A blank section falls back to "0" and others are trimmed, e.g. " 3 " becomes "3";
        // RecalcularNumeroSugerido and Aceptar apply the same rule, so all three agree on the
        // section.
        string seccion = string.IsNullOrWhiteSpace(seccionInicial) ? "0" : seccionInicial.Trim();
        _numeroSugerido = SeguroObtenerSiguienteNumero(seccion);

        var tarjeta = new Border
        {
            Background = Brushes.White,
            CornerRadius = new CornerRadius(10),
            BorderBrush = new SolidColorBrush(Color.Parse("#D1D5DB")),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(18),
            Margin = new Thickness(14)
        };

        var tituloTextBlock = new StackPanel { Spacing = 2, Margin = new Thickness(0, 0, 0, 14) };
        tituloTextBlock.Children.Add(new TextBlock
        {
            Text = titulo,
            FontSize = 17,
            FontWeight = Avalonia.Media.FontWeight.Bold,
            Foreground = new SolidColorBrush(Color.Parse("#111827"))
        });
        tituloTextBlock.Children.Add(new TextBlock
        {
            Text = _nombreCliente,
            FontSize = 12,
            Foreground = new SolidColorBrush(Color.Parse("#6B7280"))
        });

        TextBox clienteText = CrearCampoSoloLectura(_codCliente);
        _seccionTextBox = CrearCampo(seccion);
        // Recomputing on focus loss rather than on each keystroke keeps the callback from running
        // per character; Aceptar recomputes anyway in case focus never left the box.
        _seccionTextBox.LostFocus += (_, _) => RecalcularNumeroSugerido();
        _seccionTextBox.KeyDown += CampoTexto_KeyDown;

        _numeroSugeridoTextBlock = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = new SolidColorBrush(Color.Parse("#6B7280")),
            FontSize = 12,
            Text = TextoNumeroSugerido()
        };

        // The "*" placeholder is what Aceptar reads as "take the suggested number".
        _numeroTextBox = CrearCampo("*");
        _numeroTextBox.KeyDown += CampoTexto_KeyDown;

        _fechaPicker = new DatePicker
        {
            SelectedDate = new DateTimeOffset(fechaSugerida),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            FontSize = 13
        };

        // Labels get a fixed 110-unit column and the fields take the remaining width; row 4 holds
        // the warning line across both columns.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("110,*"),
            RowDefinitions = new RowDefinitions("Auto,Auto,Auto,Auto,Auto"),
            RowSpacing = 12,
            ColumnSpacing = 10
        };

        AddFila(grid, 0, LanguageService.T("NuevoDocumento.Cliente"), clienteText);
        AddFila(grid, 1, LanguageService.T("NuevoDocumento.Seccion"), _seccionTextBox);

        var numeroPanel = new StackPanel { Spacing = 3 };
        numeroPanel.Children.Add(_numeroTextBox);
        numeroPanel.Children.Add(_numeroSugeridoTextBlock);
        AddFila(grid, 2, LanguageService.T("NuevoDocumento.NumeroDocumento"), numeroPanel);

        AddFila(grid, 3, LanguageService.T("NuevoDocumento.Fecha"), _fechaPicker);

        _avisoTextBlock = new TextBlock
        {
            Foreground = new SolidColorBrush(Color.Parse("#DC2626")),
            TextWrapping = Avalonia.Media.TextWrapping.Wrap,
            FontSize = 12,
            Margin = new Thickness(0, 6, 0, 0)
        };
        Grid.SetRow(_avisoTextBlock, 4);
        Grid.SetColumn(_avisoTextBlock, 0);
        Grid.SetColumnSpan(_avisoTextBlock, 2);
        grid.Children.Add(_avisoTextBlock);

        var aceptarButton = new Button
        {
            Content = LanguageService.T("NuevoDocumento.Aceptar"),
            Background = new SolidColorBrush(Color.Parse("#2563EB")),
            Foreground = Brushes.White,
            Padding = new Thickness(18, 8),
            CornerRadius = new CornerRadius(6),
            HorizontalContentAlignment = HorizontalAlignment.Center
        };
        aceptarButton.Click += (_, _) => Aceptar();

        var cancelarButton = new Button
        {
            Content = LanguageService.T("NuevoDocumento.Cancelar"),
            Background = new SolidColorBrush(Color.Parse("#E5E7EB")),
            Foreground = new SolidColorBrush(Color.Parse("#374151")),
            Padding = new Thickness(18, 8),
            CornerRadius = new CornerRadius(6),
            HorizontalContentAlignment = HorizontalAlignment.Center
        };
        // A null result tells the caller that nothing was created.
        cancelarButton.Click += (_, _) => Close(null);

        var botones = new StackPanel
        {
            Orientation = Avalonia.Layout.Orientation.Horizontal,
            Spacing = 10,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 18, 0, 0)
        };
        botones.Children.Add(cancelarButton);
        botones.Children.Add(aceptarButton);

        var contenido = new StackPanel();
        contenido.Children.Add(tituloTextBlock);
        contenido.Children.Add(grid);
        contenido.Children.Add(botones);

        tarjeta.Child = contenido;
        Content = tarjeta;

        // Focusing and selecting the "*" once the window is shown lets the user type a number
        // straight over the placeholder.
        Opened += (_, _) =>
        {
            _numeroTextBox.Focus();
            _numeroTextBox.SelectAll();
        };
    }

    /// <summary>
    /// Any exception from the callback becomes 0, the same value TextoNumeroSugerido and Aceptar
    /// treat as "no suggestion". A failing lookup therefore shows a message instead of ending the
    /// dialog.
    /// </summary>
    private int SeguroObtenerSiguienteNumero(string seccion)
    {
        try
        {
            return _obtenerSiguienteNumero(seccion);
        }
        catch
        {
            return 0;
        }
    }

    /// <summary>
    /// Positive suggestions are formatted with the invariant culture, so 1234 shows without group
    /// separators; anything else shows the error text.
    /// </summary>
    private string TextoNumeroSugerido() =>
        _numeroSugerido > 0
            ? string.Format(LanguageService.T("NuevoDocumento.Sugerido"), _numeroSugerido.ToString(CultureInfo.InvariantCulture))
            : LanguageService.T("NuevoDocumento.SugeridoError");

    /// <summary>
    /// Placeholder {1} is filled first with the suggested number, then {0} with the rejected one.
    /// For example, numero 5 and elQueToca 12 put 5 and 12 into the NumeroUsado text. With
    /// elQueToca 0 the variant without a suggestion is used and only {0} is filled.
    /// </summary>
    internal static string TextoNumeroUsado(int numero, int elQueToca) =>
        (elQueToca > 0 ? LanguageService.T("NuevoDocumento.NumeroUsado").Replace("{1}", elQueToca.ToString(CultureInfo.InvariantCulture)) : LanguageService.T("NuevoDocumento.NumeroUsadoSinSugerencia"))
            .Replace("{0}", numero.ToString(CultureInfo.InvariantCulture));

    private void RecalcularNumeroSugerido()
    {
        string seccion = string.IsNullOrWhiteSpace(_seccionTextBox.Text) ? "0" : _seccionTextBox.Text.Trim();
        _numeroSugerido = SeguroObtenerSiguienteNumero(seccion);
        _numeroSugeridoTextBlock.Text = TextoNumeroSugerido();
    }

    private static TextBox CrearCampo(string texto) =>
        new()
        {
            Text = texto,
            Height = 32,
            Background = new SolidColorBrush(Color.Parse("#F9FAFB")),
            BorderBrush = new SolidColorBrush(Color.Parse("#D1D5DB")),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(5),
            Padding = new Thickness(8, 4)
        };

    private static TextBox CrearCampoSoloLectura(string texto)
    {
        TextBox campo = CrearCampo(texto);
        campo.IsReadOnly = true;
        campo.Background = new SolidColorBrush(Color.Parse("#F3F4F6"));
        campo.Foreground = new SolidColorBrush(Color.Parse("#6B7280"));
        return campo;
    }

    private static void AddFila(Grid grid, int row, string etiqueta, Control control)
    {
        var label = new TextBlock
        {
            Text = etiqueta,
            VerticalAlignment = VerticalAlignment.Center,
            FontSize = 12,
            Foreground = new SolidColorBrush(Color.Parse("#374151"))
        };
        Grid.SetRow(label, row);
        Grid.SetColumn(label, 0);
        grid.Children.Add(label);

        // Left alignment replaces whatever alignment the control had, including the Stretch set on
        // the date picker, so each control keeps its natural width.
        control.HorizontalAlignment = HorizontalAlignment.Left;
        Grid.SetRow(control, row);
        Grid.SetColumn(control, 1);
        grid.Children.Add(control);
    }

    /// <summary>
    /// Shared by the section and number boxes; marking the key handled stops it routing further
    /// before the window accepts or closes.
    /// </summary>
    private void CampoTexto_KeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            e.Handled = true;
            Aceptar();
        }
        else if (e.Key == Key.Escape)
        {
            e.Handled = true;
            Close(null);
        }
    }

    private void Aceptar()
    {
        _avisoTextBlock.Text = string.Empty;

        string seccion = string.IsNullOrWhiteSpace(_seccionTextBox.Text) ? "0" : _seccionTextBox.Text.Trim();
        // Refreshing here makes the suggestion match the section as typed, even when Enter was
        // pressed inside the section box, where LostFocus has not fired.
        RecalcularNumeroSugerido();

        // Null text counts as "*", and text that is empty after trimming is treated the same way
        // below.
        string textoNumero = _numeroTextBox.Text?.Trim() ?? "*";
        int numero;
        // The suggestion is taken as given; only a typed number goes through parsing and the
        // free-number check.
        if (textoNumero == "*" || textoNumero.Length == 0)
        {
            numero = _numeroSugerido;
        }
        else if (!int.TryParse(textoNumero, NumberStyles.Integer, CultureInfo.InvariantCulture, out numero) || numero <= 0)
        {
            // Reached when the text is not an invariant-culture integer or is 0 or negative, e.g.
            // "abc", "1,5" or "-3".
            _avisoTextBlock.Text = LanguageService.T("NuevoDocumento.NumeroNoValido");
            return;
        }
        else if (!_estaLibreElNumero(seccion, numero))
        {
            // The message carries the refreshed suggestion so the user sees the proposed
            // alternative.
            _avisoTextBlock.Text = TextoNumeroUsado(numero, _numeroSugerido);
            return;
        }

        // Only the "*" path can reach this with a non-positive value, when the suggestion lookup
        // failed or returned 0 or less.
        if (numero <= 0)
        {
            _avisoTextBlock.Text = LanguageService.T("NuevoDocumento.NumeroAutomaticoError");
            return;
        }

        if (!_fechaPicker.SelectedDate.HasValue)
        {
            _avisoTextBlock.Text = LanguageService.T("NuevoDocumento.FechaNoValida");
            return;
        }

        // SelectedDate is a DateTimeOffset; .DateTime keeps its clock time and drops the offset.
        Close(new NuevoDocumentoClienteRequest
        {
            CodCliente = _codCliente,
            NombreCliente = _nombreCliente,
            Seccion = seccion,
            Numero = numero,
            Fecha = _fechaPicker.SelectedDate.Value.DateTime
        });
    }
}
