/*
 * Builds a read-only window that lists the documents attached to one opportunity's activities. The
 * list is read once in the constructor from an AccessDocumentoAdjuntoRepository and shown as one
 * row per document with file, activity, date, size and a button that opens the file through the
 * system shell. The same repository later resolves each document's absolute path and the client's
 * attachment folder for the two open actions. Read and open failures are not thrown; they are
 * written to a single status line under the table, in red for errors.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using SolvaDor.Modules.Documentos.Repositories;
using SolvaDor.Modules.Documentos.Models;
using SolvaDor.Shared.Controls;
using SolvaDor.Shared.I18n;

namespace SolvaDor.Modules.Crm.Views;
public sealed class DocumentosOportunidadWindow : Window
{
    /// <summary>
    /// Created in the constructor and kept for the open actions that run after the list is built.
    /// </summary>
    private readonly AccessDocumentoAdjuntoRepository _repositorio;
    /// <summary>
    /// Status line shared by the constructor's read error and by Abrir and AbrirCarpeta. It is
    /// assigned before the repository read so that the catch block can write to it.
    /// </summary>
    private readonly TextBlock _estado;

    /// <summary>
    /// Parses the colour string on every call, so each call yields a new brush.
    /// </summary>
    private static IBrush Pincel(string c) => new SolidColorBrush(Color.Parse(c));

    private static string T(string clave, string porDefecto) => LanguageService.T(clave, porDefecto);

    /// <summary>Cuántos documentos se han listado.</summary>
    public int DocumentosListados { get; private set; }

    /// <summary>
    /// asuntoDeCadaActividad maps an activity number to its subject. Numbers missing from it, or
    /// mapped to blank text, are shown as "actividad nº N".
    /// </summary>
    public DocumentosOportunidadWindow(
        int idOportunidad,
        string titulo,
        string codCliente,
        string nombreCliente,
        IReadOnlyDictionary<int, string> asuntoDeCadaActividad)
    {
        _repositorio = new AccessDocumentoAdjuntoRepository();
        _estado = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0) };

        Title = T("Crm.Docs.Titulo", "Documentos de la oportunidad");
        Width = 820;
        Height = 560;
        MinWidth = 620;
        MinHeight = 380;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = Pincel("#EEF2F7");

        var raiz = new DockPanel { LastChildFill = true };

        // The subtitle shows the client name, or the client code when the name is null or
        // whitespace.
        var cabecera = new CabeceraDeVentana
        {
            Titulo = Title,
            Subtitulo = string.Format(
                CultureInfo.CurrentCulture,
                T("Crm.Docs.Subtitulo", "Oportunidad nº {0} · {1} · {2}"),
                idOportunidad,
                titulo,
                string.IsNullOrWhiteSpace(nombreCliente) ? codCliente : nombreCliente),
            PapelConPersona = true,
        };
        // If either resource is missing or is not a Geometry, the icon or badge is left unset.
        if (this.TryFindResource("IconoDocumentos", out var iconoDoc)) cabecera.Icono = iconoDoc as Geometry;
        if (this.TryFindResource("IconoClientes", out var iconoCli)) cabecera.Insignia = iconoCli as Geometry;
        DockPanel.SetDock(cabecera, Dock.Top);
        raiz.Children.Add(cabecera);

        var acciones = new Button
        {
            Content = T("Crm.Docs.AbrirCarpeta", "Abrir la carpeta"),
            Height = 34,
            CornerRadius = new CornerRadius(8),
            Classes = { "secundario" },
        };
        // The folder is looked up by codCliente only, so this opens the client's attachment folder
        // rather than one for this opportunity.
        acciones.Click += (_, _) => AbrirCarpeta(codCliente);

        var cerrar = new Button
        {
            Content = T("Crm.Docs.Cerrar", "Cerrar"),
            MinWidth = 110,
            Height = 34,
            CornerRadius = new CornerRadius(8),
            Classes = { "principal" },
            HorizontalContentAlignment = HorizontalAlignment.Center,
        };
        cerrar.Click += (_, _) => Close();

        // Close is docked right, and the button stack, added last, fills the remaining width on
        // the left.
        var barraInferior = new DockPanel { Margin = new Thickness(14, 0, 14, 12) };
        DockPanel.SetDock(cerrar, Dock.Right);
        barraInferior.Children.Add(cerrar);
        barraInferior.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Children = { acciones } });
        DockPanel.SetDock(barraInferior, Dock.Bottom);
        // The bar is docked bottom before the body border is added, so that the border, as the
        // last child of raiz, fills the space between the header and the bar.
        raiz.Children.Add(barraInferior);

        var documentos = new StackPanel();
        List<DocumentoAdjunto> lista;
        try
        {
            // On failure the window still opens, with an empty list and the error message in the
            // status line.
            lista = _repositorio.ObtenerAdjuntosDeOportunidad(idOportunidad);
        }
        catch (Exception ex)
        {
            lista = new List<DocumentoAdjunto>();
            Estado(T("Crm.Docs.NoSePuedeLeer", "No se han podido leer los documentos") + ": " + ex.Message, true);
        }
        // This is zero when the read failed, the same as for an opportunity with no documents.
        DocumentosListados = lista.Count;

        var cuerpo = new DockPanel { LastChildFill = true };

        var resumen = new StackPanel { Spacing = 2, Margin = new Thickness(0, 0, 0, 8) };
        resumen.Children.Add(new TextBlock
        {
            Text = string.Format(CultureInfo.CurrentCulture, T("Crm.Docs.Cuantos", "{0} documento(s)"), lista.Count),
            FontSize = 15,
            FontWeight = FontWeight.Bold,
            Foreground = Pincel("#0F172A"),
        });
        resumen.Children.Add(new TextBlock
        {
            Text = T("Crm.Docs.Pista", "Se adjuntan desde cada actividad (pestaña Actividades → Documentos de la actividad)."),
            Foreground = Pincel("#64748B"),
            TextWrapping = TextWrapping.Wrap,
        });
        DockPanel.SetDock(resumen, Dock.Top);
        cuerpo.Children.Add(resumen);

        // The header row passes null for the button, so its last column stays empty but keeps the
        // same widths as the data rows.
        var cabeceraTabla = Fila(
            T("Crm.Docs.Col.Fichero", "Fichero"),
            T("Crm.Docs.Col.Actividad", "Actividad"),
            T("Crm.Docs.Col.Fecha", "Fecha"),
            T("Crm.Docs.Col.Tamano", "Tamaño"),
            null, esCabecera: true);
        DockPanel.SetDock(cabeceraTabla, Dock.Top);
        cuerpo.Children.Add(cabeceraTabla);

        // The status line is docked bottom before the scroll viewer is added, so it stays visible
        // under the list while the scroll viewer takes the rest.
        DockPanel.SetDock(_estado, Dock.Bottom);
        cuerpo.Children.Add(_estado);

        // The count line above still reads 0 in this case.
        if (lista.Count == 0)
        {
            documentos.Children.Add(new TextBlock
            {
                Text = T("Crm.Docs.Ninguno", "Esta oportunidad todavía no tiene documentos."),
                Foreground = Pincel("#64748B"),
                Margin = new Thickness(4, 10, 0, 0),
            });
        }

        foreach (var documento in lista)
        {
            string actividad = asuntoDeCadaActividad.TryGetValue(documento.Numero, out var desc) && !string.IsNullOrWhiteSpace(desc)
                ? desc
                : string.Format(CultureInfo.CurrentCulture, T("Crm.Docs.ActividadN", "actividad nº {0}"), documento.Numero);

            var abrir = new Button
            {
                Content = T("Crm.Docs.Abrir", "Abrir"),
                Height = 28,
                Padding = new Thickness(12, 0),
                CornerRadius = new CornerRadius(6),
            };
            // Each foreach iteration has its own documento variable, so every button opens its own
            // row's document.
            abrir.Click += (_, _) => Abrir(documento);

            // The "g" format gives the current culture's short date and time.
            documentos.Children.Add(Fila(
                documento.NombreFichero,
                actividad,
                documento.FechaAdjunto.ToString("g", CultureInfo.CurrentCulture),
                Tamano(documento.TamanoBytes),
                abrir, esCabecera: false));
        }

        var cuerpoScroll = new ScrollViewer { Content = documentos, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        cuerpo.Children.Add(cuerpoScroll);

        raiz.Children.Add(new Border
        {
            Background = Brushes.White,
            BorderBrush = Pincel("#E2E8F0"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(16, 12),
            Margin = new Thickness(14, 12, 14, 10),
            BoxShadow = BoxShadows.Parse("0 1 4 0 #140F172A"),
            Child = cuerpo,
        });

        Content = raiz;
    }

    /// <summary>
    /// Builds one table row as a five-column grid. Two star columns split the spare width equally
    /// for file and activity, followed by fixed widths of 130, 80 and 80 for date, size and button.
    /// The bottom border draws the row separator. Header rows are shorter and use header styling in
    /// every cell.
    /// </summary>
    private static Control Fila(string fichero, string actividad, string fecha, string tamano, Control? boton, bool esCabecera)
    {
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("2*,2*,130,80,80"),
            MinHeight = esCabecera ? 22 : 36,
        };

        // The file name is always semibold; in the header every cell is.
        grid.Children.Add(Celda(fichero, 0, esCabecera, negrita: true));
        grid.Children.Add(Celda(actividad, 1, esCabecera));
        grid.Children.Add(Celda(fecha, 2, esCabecera));
        grid.Children.Add(Celda(tamano, 3, esCabecera, derecha: true));
        if (boton is not null)
        {
            Grid.SetColumn(boton, 4);
            boton.HorizontalAlignment = HorizontalAlignment.Right;
            grid.Children.Add(boton);
        }

        return new Border
        {
            Child = grid,
            BorderBrush = Pincel("#E2E8F0"),
            BorderThickness = new Thickness(0, 0, 0, 1),
        };
    }

    /// <summary>
    /// Picks the unit by thresholds of 1024 and 1,048,576 bytes. For example, 500 gives "500 B",
    /// 2048 gives "2 KB" with no decimals, and 1,572,864 gives "1.5 MB" with one decimal, all
    /// formatted in the current culture.
    /// </summary>
    private static string Tamano(long bytes) =>
        bytes < 1_048_576
            ? bytes < 1024 ? $"{bytes} B" : (bytes / 1024.0).ToString("N0") + " KB"
            : (bytes / 1_048_576.0).ToString("N1") + " MB";

    /// <summary>
    /// Resolves the document's absolute path through the repository and opens it with its
    /// associated application.
    /// </summary>
    private void Abrir(DocumentoAdjunto d)
    {
        try
        {
            string rutaAbsoluta = _repositorio.ObtenerRutaAbsoluta(d);
            // A missing file is reported in the status line rather than left for the shell to
            // handle.
            if (!File.Exists(rutaAbsoluta))
            {
                Estado(T("Docs.Adjuntos.ErrorNoExiste", "El fichero ya no existe en disco") + ": " + rutaAbsoluta, error: true);
                return;
            }
            // UseShellExecute hands the path to the operating system shell, which opens the file
            // with the application registered for its type instead of starting it as a program.
            Process.Start(new ProcessStartInfo(rutaAbsoluta) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            Estado(T("Docs.Adjuntos.ErrorAbrir", "No se ha podido abrir el fichero") + ": " + ex.Message, error: true);
        }
    }

    /// <summary>
    /// Any failure, including one while resolving the folder path, is caught and shown in the
    /// status line.
    /// </summary>
    private void AbrirCarpeta(string codCliente)
    {
        try
        {
            Process.Start(new ProcessStartInfo(_repositorio.ObtenerCarpetaAdjuntos(codCliente)) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            Estado(T("Docs.Adjuntos.ErrorAbrirCarpeta", "No se ha podido abrir la carpeta") + ": " + ex.Message, error: true);
        }
    }

    /// <summary>
    /// Only one message is shown at a time; each call replaces the previous text and colour.
    /// </summary>
    private void Estado(string texto, bool error)
    {
        _estado.Text = texto;
        _estado.Foreground = Pincel(error ? "#B91C1C" : "#15803D");
    }

    /// <summary>
    /// Right-aligned cells get no left margin and a larger right margin. Text too long for its
    /// column is cut with an ellipsis.
    /// </summary>
    private static TextBlock Celda(string texto, int col, bool esCabecera, bool derecha = false, bool negrita = false)
    {
        var celda = new TextBlock
        {
            Text = texto,
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
            HorizontalAlignment = derecha ? HorizontalAlignment.Right : HorizontalAlignment.Left,
            Foreground = esCabecera ? Pincel("#64748B") : Pincel("#0F172A"),
            FontSize = esCabecera ? 12 : 13,
            FontWeight = esCabecera || negrita ? FontWeight.SemiBold : FontWeight.Normal,
            Margin = new Thickness(derecha ? 0 : 4, 0, derecha ? 10 : 6, 0),
        };
        Grid.SetColumn(celda, col);
        return celda;
    }
}
