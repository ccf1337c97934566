/*
 * Builds two dialog windows in code with Avalonia, without markup. RelacionesDocumentoWindow turns
 * a RelacionDocumentoNodo tree into a TreeView, building one header per node. If there is no root
 * node, it shows a message instead. RentabilidadDocumentoWindow only lays out the totals of a
 * RentabilidadDocumentoResumen that has already been computed, as label and value boxes formatted
 * with the es-ES culture. Each visible text comes from LanguageService.T with a key and a Spanish
 * text. The windows share no state, and each constructor builds its whole visual tree at once.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Interactivity;
using SolvaDor.Modules.Documentos.Models;
using SolvaDor.Shared.I18n;
using System;
using System.Globalization;
using System.Linq;

namespace SolvaDor.Modules.Documentos.Views;

/// <summary>
/// Ventana flotante que representa el arbol de relaciones documentales.
/// </summary>
public sealed class RelacionesDocumentoWindow : Window
{
    /// <summary>
    /// A null raiz is the only case that swaps the tree for an explanatory TextBlock, so callers
    /// can pass a document that has no origin documents.
    /// </summary>
    public RelacionesDocumentoWindow(RelacionDocumentoNodo? raiz)
    {
        Title = LanguageService.T("Docs.Relaciones.Titulo", "Relaciones del documento");
        Width = 480;
        Height = 420;
        MinWidth = 380;
        MinHeight = 280;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = new SolidColorBrush(Color.FromRgb(212, 208, 200));

        Control contenido;
        if (raiz != null)
        {
            // ItemsSource is a one-element array, so the root appears as the single top-level node
            // and its descendants hang below it.
            var tree = new TreeView
            {
                Margin = new Thickness(10),
                ItemsSource = new[] { CrearTreeViewItem(raiz, expandir: true) },
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Stretch
            };
            contenido = tree;
        }
        else
        {
            contenido = new TextBlock
            {
                Text = LanguageService.T("Docs.Relaciones.SinOrigen", "Este documento no tiene documentos de origen para mostrar."),
                Margin = new Thickness(16),
                TextWrapping = TextWrapping.Wrap
            };
        }

        var btnCerrar = new Button
        {
            Content = LanguageService.T("Common.Close", "Cerrar"),
            MinWidth = 90,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(10)
        };
        // The close button is wired here with a lambda, so the window closes on click without any
        // extra handler.
        btnCerrar.Click += (_, _) => Close();

        // The button is added before the content because DockPanel lets its last child fill the
        // remaining space. Swapping the two Add calls would stop the tree from filling the window.
        var root = new DockPanel();
        DockPanel.SetDock(btnCerrar, Dock.Bottom);
        root.Children.Add(btnCerrar);
        root.Children.Add(contenido);

        Content = root;
    }

    /// <summary>
    /// Builds items recursively and eagerly; the recursion is as deep as the tree. Only the root
    /// uses the expandir argument, because every recursive call passes true, so the whole tree
    /// opens fully expanded.
    /// </summary>
    private static TreeViewItem CrearTreeViewItem(RelacionDocumentoNodo nodo, bool expandir)
    {
        var item = new TreeViewItem
        {
            Header = CrearCabeceraNodo(nodo),
            IsExpanded = expandir,
            MinHeight = 26
        };

        // Leaf nodes get no ItemsSource at all, so TreeView shows no expander for them.
        if (nodo.Hijos.Count > 0)
        {
            // ToList materialises the children right away, so the whole tree of TreeViewItem
            // objects exists before the window is shown.
            item.ItemsSource = nodo.Hijos.Select(hijo => CrearTreeViewItem(hijo, expandir: true)).ToList();
        }

        return item;
    }

    /// <summary>
    /// The header stacks a line with the bold TextoVisual and an optional status, then an optional
    /// notice in small italic text below it. Blank or whitespace Estado or Aviso values add no
    /// TextBlock.
    /// </summary>
    private static Control CrearCabeceraNodo(RelacionDocumentoNodo nodo)
    {
        var panel = new StackPanel { Orientation = Orientation.Vertical, Spacing = 1, Margin = new Thickness(2) };

        var linea = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        linea.Children.Add(new TextBlock { Text = nodo.TextoVisual, FontWeight = FontWeight.Bold, VerticalAlignment = VerticalAlignment.Center });

        if (!string.IsNullOrWhiteSpace(nodo.Estado))
        {
            // For example, a ColorEstado such as "#FF0000" becomes that brush, while a null, blank
            // or unparsable value falls back to black.
            IBrush estadoBrush = TryParseColor(nodo.ColorEstado, out var color) ? new SolidColorBrush(color) : Brushes.Black;
            linea.Children.Add(new TextBlock
            {
                Text = nodo.Estado,
                Foreground = estadoBrush,
                FontWeight = FontWeight.SemiBold,
                VerticalAlignment = VerticalAlignment.Center
            });
        }

        panel.Children.Add(linea);

        if (!string.IsNullOrWhiteSpace(nodo.Aviso))
        {
            panel.Children.Add(new TextBlock
            {
                Text = nodo.Aviso,
                FontSize = 11,
                FontStyle = FontStyle.Italic,
                Foreground = new SolidColorBrush(Color.FromRgb(107, 114, 128)),
                MaxWidth = 380,
                TextWrapping = TextWrapping.Wrap
            });
        }

        return panel;
    }

    /// <summary>
    /// Wraps Color.Parse so that a bad colour string returns false instead of throwing. On false,
    /// color stays default.
    /// </summary>
    private static bool TryParseColor(string? texto, out Color color)
    {
        color = default;
        // Blank input returns early and never reaches Color.Parse.
        if (string.IsNullOrWhiteSpace(texto))
        {
            return false;
        }

        try
        {
            color = Color.Parse(texto);
            return true;
        }
        catch
        {
            return false;
        }
    }

    private void BtnCerrar_Click(object? s, RoutedEventArgs e) => Close();
}

/// <summary>
/// Ventana de rentabilidad de un documento: presenta los totales ya calculados.
/// </summary>
public sealed class RentabilidadDocumentoWindow : Window
{
    /// <summary>
    /// Receives texts that are already resolved plus the finished summary. The window does no
    /// arithmetic of its own and only formats the values it is given.
    /// </summary>
    public RentabilidadDocumentoWindow(
        string textoTipoDocumento,
        int numeroDocumento,
        string? seccion,
        string? codCliente,
        string? nombreCliente,
        string? codRepresentante,
        string? descripcionRepresentante,
        RentabilidadDocumentoResumen resumen)
    {
        Title = LanguageService.T("Docs.Maestro.MenuRentabilidad", "Rentabilidad");
        Width = 620;
        Height = 560;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        // The window cannot be resized, so the ScrollViewer built below is what keeps content
        // reachable when it is taller than 560.
        CanResize = false;
        Background = Brushes.White;

        var titulo = new TextBlock
        {
            Text = "Rentabilidad del documento",
            FontSize = 18,
            FontWeight = FontWeight.Bold,
            HorizontalAlignment = HorizontalAlignment.Center
        };

        // Labels go in the Auto columns 0 and 2. Each pair is a single StackPanel, so the star
        // columns 1 and 3 stay empty and only split the spare width.
        var cabecera = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto,*"),
            RowDefinitions = new RowDefinitions("Auto,Auto"),
            Margin = new Thickness(0, 6, 0, 6)
        };
        AgregarEtiquetaValor(cabecera, 0, 0, LanguageService.T("Docs.Maestro.DocumentWindowTitle", "Documento"), $"{textoTipoDocumento} {numeroDocumento}");
        // A blank section is shown as "0" rather than as an empty value.
        AgregarEtiquetaValor(cabecera, 0, 2, LanguageService.T("Common.Section", "Sección"), string.IsNullOrWhiteSpace(seccion) ? "0" : seccion);
        AgregarEtiquetaValor(cabecera, 1, 0, LanguageService.T("Common.Codigo", "CodCliente"), codCliente);
        AgregarEtiquetaValor(cabecera, 1, 2, LanguageService.T("Common.Cliente", "Cliente"), nombreCliente);

        var panelDatos = new StackPanel { Spacing = 6, Margin = new Thickness(0, 6, 0, 0) };

        // Paired boxes pass columna 0 or 1, which places them in this two-column grid and sets the
        // inner gap between them.
        var filaIzq1 = new Grid { ColumnDefinitions = new ColumnDefinitions("*,*"), Margin = new Thickness(0, 0, 0, 6) };
        filaIzq1.Children.Add(CrearCajaDato(LanguageService.T("Docs.Rentabilidad.TotalLineasNetas", "Total Líneas Netas"), Moneda(resumen.TotalLineasNetas), columna: 0));
        filaIzq1.Children.Add(CrearCajaDato(LanguageService.T("Docs.Rentabilidad.TotalLineasNoNetas", "Total Líneas No Netas"), Moneda(resumen.TotalLineasNoNetas), columna: 1));
        panelDatos.Children.Add(filaIzq1);

        var filaIzq2 = new Grid { ColumnDefinitions = new ColumnDefinitions("*,*") };
        filaIzq2.Children.Add(CrearCajaDato(LanguageService.T("Docs.Rentabilidad.Coste", "Coste (actual del artículo)"), Moneda(resumen.Coste), columna: 0));
        filaIzq2.Children.Add(CrearCajaDato(LanguageService.T("Docs.Rentabilidad.PvBruto", "PV Bruto"), Moneda(resumen.PvBruto), columna: 1));
        panelDatos.Children.Add(filaIzq2);

        var filaIzq3 = new Grid { ColumnDefinitions = new ColumnDefinitions("*,*") };
        filaIzq3.Children.Add(CrearCajaDato($"{LanguageService.T("Docs.Rentabilidad.DtoComercial", "Dto. Comercial")} ({Porcentaje(resumen.PorcentajeDtoComercial)})", Moneda(resumen.ImporteDtoComercial), columna: 0));
        filaIzq3.Children.Add(CrearCajaDato($"{LanguageService.T("Docs.Rentabilidad.DtoPP", "Dto. Pronto Pago")} ({Porcentaje(resumen.PorcentajeDtoPP)})", Moneda(resumen.ImporteDtoPP), columna: 1));
        panelDatos.Children.Add(filaIzq3);

        // Full-width boxes omit columna, so they get no margin and no Grid column inside the
        // vertical StackPanel.
        panelDatos.Children.Add(CrearCajaDato(LanguageService.T("Docs.Rentabilidad.SubTotal", "SubTotal (Bruto − Descuentos)"), Moneda(resumen.SubTotal)));
        panelDatos.Children.Add(CrearCajaDato(LanguageService.T("Docs.Rentabilidad.BaseImponible", "Base Imponible"), Moneda(resumen.BaseImponible)));

        panelDatos.Children.Add(new Border { Height = 1, Background = Brushes.LightGray, Margin = new Thickness(0, 4, 0, 4) });

        // The placeholder is used only when both parts are blank. Otherwise the parts are joined
        // and trimmed; for example, code "12" with a null description gives "12 ", which trims to
        // "12".
        var textoRepresentante = string.IsNullOrWhiteSpace(codRepresentante) && string.IsNullOrWhiteSpace(descripcionRepresentante)
            ? LanguageService.T("Docs.Rentabilidad.SinRepresentante", "(sin representante)")
            : $"{codRepresentante} {descripcionRepresentante}".Trim();

        var filaComision = new Grid { ColumnDefinitions = new ColumnDefinitions("*,*") };
        // This box puts the representative in the label and the effective commission percentage in
        // the value. Its sibling shows the total commission amount.
        filaComision.Children.Add(CrearCajaDato($"{LanguageService.T("Docs.Rentabilidad.Representante", "Representante")}: {textoRepresentante}", $"{LanguageService.T("Docs.Rentabilidad.PorcentajeComisionEfectivo", "% Comisión efectivo")}: {Porcentaje(resumen.PorcentajeComisionEfectivo)}", columna: 0));
        filaComision.Children.Add(CrearCajaDato(LanguageService.T("Docs.Rentabilidad.TotalComision", "Total Comisión"), Moneda(resumen.TotalComision), columna: 1));
        panelDatos.Children.Add(filaComision);

        panelDatos.Children.Add(CrearCajaDato(LanguageService.T("Docs.Rentabilidad.TotalVentaNeto", "Total Venta Neto (Base − Comisión)"), Moneda(resumen.TotalVentaNeto)));

        // Zero counts as non-negative and gets the first background. Only a strictly negative
        // profitability uses the second one.
        var colorFondoRenta = resumen.PorcentajeRentabilidad >= 0
            ? Color.Parse("#DCFCE7")
            : Color.Parse("#FEE2E2");

        var bloqueRenta = new Border
        {
            Background = new SolidColorBrush(colorFondoRenta),
            Padding = new Thickness(12, 8),
            CornerRadius = new CornerRadius(4),
            Margin = new Thickness(0, 8, 0, 0),
            Child = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 10,
                HorizontalAlignment = HorizontalAlignment.Center,
                Children =
                {
                    new TextBlock { Text = $"{LanguageService.T("Docs.Rentabilidad.PorcentajeRentabilidad", "Rentabilidad")}:", FontWeight = FontWeight.Bold, FontSize = 16, VerticalAlignment = VerticalAlignment.Center },
                    new TextBlock { Text = Porcentaje(resumen.PorcentajeRentabilidad), FontWeight = FontWeight.Bold, FontSize = 20, VerticalAlignment = VerticalAlignment.Center }
                }
            }
        };
        panelDatos.Children.Add(bloqueRenta);

        var notaProduccion = new TextBlock
        {
            Text = LanguageService.T("Docs.Rentabilidad.PendienteProduccion", "\"Rentabilidad Producción\" (del programa antiguo) no está disponible todavía -- este programa no tiene datos de coste de producción/mano de obra que la puedan calcular."),
            FontStyle = FontStyle.Italic,
            Foreground = Brushes.Gray,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 10, 0, 0)
        };

        var btnSalir = new Button
        {
            Content = LanguageService.T("Docs.Rentabilidad.Exit", "Salir"),
            Width = 110,
            Height = 34,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 12, 0, 0)
        };
        btnSalir.Click += (_, _) => Close();

        // All sections stack in order inside a padded ScrollViewer, so the fixed-size window can
        // still show all of them.
        var scrollViewer = new ScrollViewer
        {
            Content = new Border
            {
                Padding = new Thickness(18),
                Child = new StackPanel
                {
                    Children = { titulo, cabecera, panelDatos, notaProduccion, btnSalir }
                }
            }
        };

        Content = scrollViewer;
    }

    /// <summary>
    /// Adds a colon to the label and places the label and value pair at the given grid cell. A null
    /// valor leaves the value TextBlock empty.
    /// </summary>
    private static void AgregarEtiquetaValor(Grid grid, int fila, int columna, string etiqueta, string? valor)
    {
        var panel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4, Margin = new Thickness(0, 0, 12, 2) };
        panel.Children.Add(new TextBlock { Text = etiqueta + ":", FontWeight = FontWeight.SemiBold });
        panel.Children.Add(new TextBlock { Text = valor });
        Grid.SetRow(panel, fila);
        Grid.SetColumn(panel, columna);
        grid.Children.Add(panel);
    }

    /// <summary>
    /// columna 0 gives a right margin of 4 and columna 1 a left margin of 4, which makes an 8-pixel
    /// gap between paired boxes. Any other value gives no margin.
    /// </summary>
    private static Border CrearCajaDato(string etiqueta, string valor, int? columna = null)
    {
        var border = new Border
        {
            BorderBrush = Brushes.LightGray,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(3),
            Padding = new Thickness(8, 6),
            Margin = columna is 0 ? new Thickness(0, 0, 4, 0) : columna is 1 ? new Thickness(4, 0, 0, 0) : new Thickness(0),
            Child = new StackPanel
            {
                Children =
                {
                    new TextBlock { Text = etiqueta, FontSize = 11, Foreground = Brushes.DimGray },
                    new TextBlock { Text = valor, FontSize = 15, FontWeight = FontWeight.SemiBold }
                }
            }
        };

        // Sets a Grid column only when columna has a value, so boxes used outside a Grid keep no
        // column setting.
        if (columna is int columnaFija)
        {
            Grid.SetColumn(border, columnaFija);
        }

        return border;
    }

    /// <summary>
    /// Uses "N2" with es-ES, so 12345.6 becomes "12.345,60", with a dot for thousands and a comma
    /// for decimals.
    /// </summary>
    private static string Moneda(decimal valor) => valor.ToString("N2", CultureInfo.GetCultureInfo("es-ES"));

    /// <summary>
    /// "0.##" keeps at most two decimals and drops trailing zeros: 12.5 gives "12,5 %", 10 gives
    /// "10 %" and 3.456 rounds to "3,46 %".
    /// </summary>
    private static string Porcentaje(decimal valor) => valor.ToString("0.##", CultureInfo.GetCultureInfo("es-ES")) + " %";

    private void BtnSalir_Click(object? s, RoutedEventArgs e) => Close();
}
