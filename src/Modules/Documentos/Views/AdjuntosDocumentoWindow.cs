/*
 * Builds a dialog that lists the files attached to one document, identified by type, section and
 * number, and lets the user add, open and delete them through AccessDocumentoAdjuntoRepository.
 * The constructor lays out a header, optional context, an optional related-document list, the
 * buttons and a scrollable list, then loads the list once the window has opened. RefrescarLista
 * rebuilds the whole list from the repository after each add or delete, and each row's buttons
 * call Abrir or EliminarAsync with that row's attachment. Every outcome message goes to one shared
 * status line through Status, each call replacing the previous text. A related document can open a
 * nested instance of this same window.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using SolvaDor.Modules.Documentos.Models;
using SolvaDor.Modules.Documentos.Repositories;
using SolvaDor.Shared.Data;
using SolvaDor.Shared.I18n;
using SolvaDor.Shared.Services;

namespace SolvaDor.Modules.Documentos.Views;

/// <summary>
/// Gestor de ficheros adjuntos de un documento. Permite adjuntar, abrir y eliminar adjuntos guardados en disco.
/// </summary>
public sealed class AdjuntosDocumentoWindow : Window
{
    /// <summary>
    /// One repository per window instance; every load, add, folder lookup, open and delete goes
    /// through it.
    /// </summary>
    private readonly AccessDocumentoAdjuntoRepository _repository = new();
    /// <summary>
    /// Together with section and number, this identifies the document whose attachments are listed.
    /// The values are fixed for the window's lifetime, so showing another document needs a new
    /// window, as AbrirAdjuntosDe does.
    /// </summary>
    private readonly string _tipoDocumento;
    private readonly string _seccion;
    private readonly int _numero;
    /// <summary>
    /// Third-party code, passed to the repository when adding files and used to find the folder
    /// that AbrirCarpeta opens.
    /// </summary>
    private readonly string _codTercero;
    /// <summary>
    /// Holds one bordered row per attachment, or a single placeholder text when there are none;
    /// cleared and refilled on every refresh.
    /// </summary>
    private readonly StackPanel _listaPanel;
    /// <summary>
    /// Single status line shared by all operations; Status overwrites both its text and its colour.
    /// </summary>
    private readonly TextBlock _statusText;

    /// <summary>
    /// <paramref name="relaciones"/> es el árbol de documentos vinculados al actual; los que permiten subir
    /// ficheros muestran un botón "Ver adjuntos" para abrir esta misma ventana pero apuntando a ese documento.
    /// </summary>
    public AdjuntosDocumentoWindow(
        string tipoDocumento,
        string seccion,
        int numero,
        string codTercero,
        string nombreTercero,
        RelacionDocumentoNodo? relaciones = null,
        string? etiquetaTercero = null,
        string? contexto = null)
    {
        _tipoDocumento = tipoDocumento;
        _seccion = seccion;
        _numero = numero;
        _codTercero = codTercero;

        Title = LanguageService.T("Docs.Adjuntos.Titulo", "Documentos adjuntos");
        Width = 620;
        Height = 460;
        MinWidth = 480;
        MinHeight = 320;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = new SolidColorBrush(Color.FromRgb(212, 208, 200));

        // Docked children are stacked in the order they are added. The ScrollViewer is added last,
        // so the DockPanel's default last-child fill gives it all remaining space. That is why the
        // Close button is docked to the bottom before the ScrollViewer is added.
        var root = new DockPanel { Margin = new Thickness(10) };

        // When no label is passed, the header falls back to the default "Proveedor" text, followed
        // by the code and the name.
        var cabecera = new TextBlock
        {
            Text = $"{etiquetaTercero ?? LanguageService.T("Docs.Adjuntos.Cabecera", "Proveedor")}: {codTercero} - {nombreTercero}",
            FontWeight = FontWeight.Bold,
            Margin = new Thickness(0, 0, 0, 8)
        };
        DockPanel.SetDock(cabecera, Dock.Top);
        root.Children.Add(cabecera);

        if (!string.IsNullOrWhiteSpace(contexto))
        {
            // The negative top margin pulls the context text up against the header's 8-pixel
            // bottom margin.
            var cajaContexto = new TextBlock
            {
                Text = contexto,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, -4, 0, 8)
            };
            DockPanel.SetDock(cajaContexto, Dock.Top);
            root.Children.Add(cajaContexto);
        }

        // Only the root's descendants are listed, never the root itself. A root with no children
        // produces no related-documents section at all.
        if (relaciones is not null && relaciones.Hijos.Count > 0)
        {
            var panelRelacionados = new StackPanel { Spacing = 4, Margin = new Thickness(0, 0, 0, 8) };
            panelRelacionados.Children.Add(new TextBlock
            {
                Text = LanguageService.T("Docs.Adjuntos.DocumentosRelacionados", "Documentos relacionados:"),
                FontWeight = FontWeight.SemiBold
            });
            // Rows arrive already flattened in tree order; the nesting level shows only as left
            // indentation.
            foreach (var fila in AplanarRelaciones(relaciones, 0))
            {
                panelRelacionados.Children.Add(fila);
            }
            DockPanel.SetDock(panelRelacionados, Dock.Top);
            root.Children.Add(panelRelacionados);
        }

        var btnAdjuntar = new Button
        {
            Content = LanguageService.T("Docs.Adjuntos.Adjuntar", "Adjuntar fichero(s)..."),
            Background = new SolidColorBrush(Color.FromRgb(37, 99, 235)),
            Foreground = Brushes.White
        };
        btnAdjuntar.Click += async (_, _) => await AdjuntarAsync();

        var btnAbrirCarpeta = new Button
        {
            Content = LanguageService.T("Docs.Adjuntos.AbrirCarpeta", "Abrir carpeta"),
            Margin = new Thickness(8, 0, 0, 0)
        };
        btnAbrirCarpeta.Click += (_, _) => AbrirCarpeta();

        var barraBotones = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 8) };
        barraBotones.Children.Add(btnAdjuntar);
        barraBotones.Children.Add(btnAbrirCarpeta);
        DockPanel.SetDock(barraBotones, Dock.Top);
        root.Children.Add(barraBotones);

        _statusText = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8) };
        DockPanel.SetDock(_statusText, Dock.Top);
        root.Children.Add(_statusText);

        var btnCerrar = new Button { Content = LanguageService.T("Common.Close", "Cerrar"), MinWidth = 90, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 8, 0, 0) };
        btnCerrar.Click += (_, _) => Close();
        DockPanel.SetDock(btnCerrar, Dock.Bottom);
        root.Children.Add(btnCerrar);

        _listaPanel = new StackPanel { Spacing = 6 };
        root.Children.Add(new ScrollViewer
        {
            Content = _listaPanel,
            VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto
        });

        Content = root;
        // Loading is posted to the UI dispatcher from Opened, so the window is shown before the
        // repository is queried. A load error appears in the status line instead of breaking
        // construction.
        Opened += (_, _) => Dispatcher.UIThread.Post(RefrescarLista);
    }

    private void RefrescarLista()
    {
        // Clearing first means a failed load leaves an empty list with the error in the status
        // line, not stale rows.
        _listaPanel.Children.Clear();
        List<DocumentoAdjunto> adjuntos;
        try
        {
            adjuntos = _repository.ObtenerAdjuntos(_tipoDocumento, _seccion, _numero);
        }
        catch (Exception ex)
        {
            Status(LanguageService.T("Docs.Adjuntos.ErrorCargar", "Error cargando adjuntos") + ": " + DbEngineHelper.ExtraerDetalleError(ex), esError: true);
            return;
        }

        // An empty result shows an italic placeholder instead of rows.
        if (adjuntos.Count == 0)
        {
            _listaPanel.Children.Add(new TextBlock
            {
                Text = LanguageService.T("Docs.Adjuntos.SinAdjuntos", "Todavía no hay ningún fichero adjuntado a este documento."),
                FontStyle = FontStyle.Italic,
                Foreground = Brushes.DimGray
            });
            return;
        }

        foreach (var adjunto in adjuntos)
        {
            _listaPanel.Children.Add(ConstruirFila(adjunto));
        }
    }

    private Control ConstruirFila(DocumentoAdjunto adjunto)
    {
        var borde = new Border
        {
            BorderBrush = Brushes.Gray,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(8),
            Background = Brushes.White
        };

        var dock = new DockPanel();

        var botones = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        var btnAbrir = new Button { Content = LanguageService.T("Docs.Adjuntos.Abrir", "Abrir") };
        // Each handler captures this row's attachment object, so Abrir and EliminarAsync receive
        // exactly the entry the row was built from.
        btnAbrir.Click += (_, _) => Abrir(adjunto);
        var btnBorrar = new Button
        {
            Content = LanguageService.T("Docs.Adjuntos.Eliminar", "Eliminar"),
            Background = new SolidColorBrush(Color.FromRgb(220, 38, 38)),
            Foreground = Brushes.White
        };
        btnBorrar.Click += async (_, _) => await EliminarAsync(adjunto);
        botones.Children.Add(btnAbrir);
        botones.Children.Add(btnBorrar);
        DockPanel.SetDock(botones, Dock.Right);
        dock.Children.Add(botones);

        var columna = new StackPanel { Orientation = Orientation.Vertical, Spacing = 2 };
        columna.Children.Add(new TextBlock { Text = adjunto.NombreFichero, FontWeight = FontWeight.SemiBold, TextWrapping = TextWrapping.Wrap });
        // The test is strictly greater than 204,800 bytes, so a file of exactly 200 KB is not
        // flagged. Flagged rows show their details in amber and get an extra warning line.
        var pesa = adjunto.TamanoBytes > 200 * 1024;
        // Details read "size · date time", plus " · user" only when the user is not blank.
        var detalles = new TextBlock
        {
            Text = $"{FormatearTamano(adjunto.TamanoBytes)} · {adjunto.FechaAdjunto:dd/MM/yyyy HH:mm}" + (string.IsNullOrWhiteSpace(adjunto.Usuario) ? "" : $" · {adjunto.Usuario}"),
            FontSize = 11,
            Foreground = pesa ? new SolidColorBrush(Color.FromRgb(180, 80, 9)) : Brushes.DimGray
        };
        columna.Children.Add(detalles);
        if (pesa)
        {
            columna.Children.Add(new TextBlock
            {
                Text = LanguageService.T("Docs.Adjuntos.AvisoPeso", "⚠ Pesa más de 200KB -- no se ha comprimido."),
                FontSize = 11,
                FontStyle = FontStyle.Italic,
                Foreground = new SolidColorBrush(Color.FromRgb(180, 80, 9))
            });
        }

        dock.Children.Add(columna);
        borde.Child = dock;
        return borde;
    }

    /// <summary>
    /// Uses binary units. At 1,048,576 bytes or more it shows megabytes with one decimal, at 1,024
    /// or more whole kilobytes, and otherwise raw bytes. For example, 2,097,152 gives "2.0 MB",
    /// 1,600 gives "2 KB" and 500 gives "500 B". The N formats use the current culture's
    /// separators.
    /// </summary>
    private static string FormatearTamano(long bytes)
    {
        if (bytes >= 1024 * 1024)
        {
            return $"{bytes / (1024.0 * 1024.0):N1} MB";
        }
        if (bytes >= 1024)
        {
            return $"{bytes / 1024.0:N0} KB";
        }
        return $"{bytes} B";
    }

    private async Task AdjuntarAsync()
    {
        try
        {
            // Without a top level or storage provider the method returns silently, leaving the
            // status line unchanged.
            if (TopLevel.GetTopLevel(this)?.StorageProvider is not { } storageProvider)
            {
                return;
            }

            var opciones = new FilePickerOpenOptions
            {
                Title = LanguageService.T("Docs.Adjuntos.SeleccionarTitulo", "Seleccionar fichero(s) a adjuntar"),
                AllowMultiple = true
            };
            var seleccionados = await storageProvider.OpenFilePickerAsync(opciones);
            // Cancelling the picker yields no files and returns without any message.
            if (seleccionados.Count == 0)
            {
                return;
            }

            var adjuntados = 0;
            var avisosPeso = new List<string>();
            var errores = new List<string>();
            foreach (var archivo in seleccionados)
            {
                // The repository is given a filesystem path, so picked items with no local path,
                // or whose path no longer exists, are recorded as errors and the loop moves on.
                var rutaLocal = archivo.TryGetLocalPath();
                if (string.IsNullOrWhiteSpace(rutaLocal) || !File.Exists(rutaLocal))
                {
                    errores.Add(archivo.Name + ": " + LanguageService.T("Docs.Adjuntos.ErrorRutaLocal", "no se ha podido obtener una ruta local del fichero."));
                    continue;
                }

                // The per-file try lets the remaining files still be attached after one fails.
                // Successes and failures are counted separately.
                try
                {
                    var adjunto = _repository.AgregarAdjunto(_tipoDocumento, _seccion, _numero, _codTercero, rutaLocal);
                    adjuntados++;
                    // Uses the same 200 KB threshold as ConstruirFila, checked against the size on
                    // the record the repository returns.
                    if (adjunto.TamanoBytes > 200 * 1024)
                    {
                        avisosPeso.Add($"{adjunto.NombreFichero} ({FormatearTamano(adjunto.TamanoBytes)})");
                    }
                }
                catch (Exception ex)
                {
                    errores.Add(archivo.Name + ": " + DbEngineHelper.ExtraerDetalleError(ex));
                }
            }

            // The list is refreshed once after the loop rather than after each file.
            RefrescarLista();

            // The message is built from up to three parts. For example, two successes and one
            // failure give "Adjuntado(s): 2. Errores: name: detail". Any error colours the whole
            // line red even when other files succeeded, and an all-success run shows green.
            var mensaje = new StringBuilder();
            if (adjuntados > 0)
            {
                mensaje.Append(LanguageService.T("Docs.Adjuntos.Adjuntados", "Adjuntado(s)") + $": {adjuntados}. ");
            }
            if (avisosPeso.Count > 0)
            {
                mensaje.Append(LanguageService.T("Docs.Adjuntos.AvisoPesoLista", "Pesan más de 200KB (sin comprimir)") + ": " + string.Join(", ", avisosPeso) + ". ");
            }
            if (errores.Count > 0)
            {
                mensaje.Append(LanguageService.T("Docs.Adjuntos.Errores", "Errores") + ": " + string.Join(" | ", errores));
            }
            Status(mensaje.ToString(), esError: errores.Count > 0);
        }
        catch (Exception ex)
        {
            // This outer catch covers failures outside the per-file handling, such as in the
            // picker itself, and reports ex.Message rather than ExtraerDetalleError.
            Status(LanguageService.T("Docs.Adjuntos.ErrorAdjuntar", "Error adjuntando fichero") + ": " + ex.Message, esError: true);
        }
    }

    /// <summary>
    /// A lazy recursive iterator that walks the tree depth-first, yielding each child's row before
    /// the rows of its own descendants. The left margin is 16 pixels per level: direct children get
    /// 0, grandchildren 16, and their children 32.
    /// </summary>
    private IEnumerable<Control> AplanarRelaciones(RelacionDocumentoNodo nodo, int profundidad)
    {
        foreach (var hijo in nodo.Hijos)
        {
            var fila = new DockPanel { Margin = new Thickness(profundidad * 16, 0, 0, 0) };

            // Only nodes that allow attachments get a "Ver adjuntos" button. It is docked right
            // before the text is added, so the text fills the rest of the row.
            if (hijo.PuedeAbrirAdjuntos)
            {
                var capturado = hijo;
                var botonAbrir = new Button
                {
                    Content = LanguageService.T("Docs.Adjuntos.VerAdjuntosRelacionado", "Ver adjuntos"),
                    Padding = new Thickness(6, 2)
                };
                botonAbrir.Click += (_, _) => AbrirAdjuntosDe(capturado);
                DockPanel.SetDock(botonAbrir, Dock.Right);
                fila.Children.Add(botonAbrir);
            }

            // The row text is composed as "TextoVisual -- Estado (Aviso)", with each optional part
            // omitted when blank.
            var extraEstado = string.IsNullOrWhiteSpace(hijo.Estado) ? "" : $" -- {hijo.Estado}";
            var extraAviso = string.IsNullOrWhiteSpace(hijo.Aviso) ? "" : $" ({hijo.Aviso})";
            fila.Children.Add(new TextBlock
            {
                Text = hijo.TextoVisual + extraEstado + extraAviso,
                TextWrapping = TextWrapping.Wrap,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 8, 0)
            });

            yield return fila;

            foreach (var hijoAnidado in AplanarRelaciones(hijo, profundidad + 1))
            {
                yield return hijoAnidado;
            }
        }
    }

    private void AbrirAdjuntosDe(RelacionDocumentoNodo nodo)
    {
        // The related node carries its number as text. A non-numeric value is reported in this
        // window's status and opens nothing.
        if (!int.TryParse(nodo.Numero, out var numero))
        {
            Status(LanguageService.T("Docs.Adjuntos.ErrorNumeroInvalido", "Este documento relacionado no tiene un número válido."), esError: true);
            return;
        }

        // The nested window receives no relations or context, so it shows only that document's own
        // attachments. The ShowDialog task is discarded, so the click handler returns at once
        // while the child stays modal over this window.
        var hijo = new AdjuntosDocumentoWindow(nodo.CodigoTipoDocumento, nodo.Seccion, numero, nodo.CodTercero, nodo.NombreTercero);
        _ = hijo.ShowDialog(this);
    }

    private void AbrirCarpeta()
    {
        try
        {
            // The folder is requested by third-party code alone, not by document.
            var carpeta = _repository.ObtenerCarpetaAdjuntos(_codTercero);
            // UseShellExecute makes the operating system open the path with its default handler,
            // here a file browser.
            _ = Process.Start(new ProcessStartInfo(carpeta) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            Status(LanguageService.T("Docs.Adjuntos.ErrorAbrirCarpeta", "No se ha podido abrir la carpeta") + ": " + ex.Message, esError: true);
        }
    }

    private void Abrir(DocumentoAdjunto adjunto)
    {
        try
        {
            var ruta = _repository.ObtenerRutaAbsoluta(adjunto);
            // Existence is checked first, so a missing file reports its full path in the status
            // line instead of a launch error.
            if (!File.Exists(ruta))
            {
                Status(LanguageService.T("Docs.Adjuntos.ErrorNoExiste", "El fichero ya no existe en disco") + ": " + ruta, esError: true);
                return;
            }
            // Shell execution opens the file with whatever application the operating system
            // associates with it.
            _ = Process.Start(new ProcessStartInfo(ruta) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            Status(LanguageService.T("Docs.Adjuntos.ErrorAbrir", "No se ha podido abrir el fichero") + ": " + ex.Message, esError: true);
        }
    }

    private async Task EliminarAsync(DocumentoAdjunto adjunto)
    {
        // The user must confirm, and the prompt includes the file name. Answering no returns with
        // nothing changed.
        var confirmar = await DialogService.PreguntarSiNoAsync(this,
            LanguageService.T("Docs.Adjuntos.ConfirmarEliminarTitulo", "Eliminar adjunto"),
            LanguageService.T("Docs.Adjuntos.ConfirmarEliminarTexto", "¿Eliminar este fichero adjunto? También se borrará de disco.") + "\n\n" + adjunto.NombreFichero,
            LanguageService.T("Docs.Adjuntos.Eliminar", "Eliminar"), LanguageService.T("Common.Cancel", "Cancelar"));
        if (!confirmar)
        {
            return;
        }

        try
        {
            // Deletion goes through the repository first and the list is rebuilt afterwards. If
            // deletion throws, the list is left as it was and only the error is shown.
            _repository.EliminarAdjunto(adjunto);
            RefrescarLista();
            Status(LanguageService.T("Docs.Adjuntos.Eliminado", "Adjunto eliminado."), esError: false);
        }
        catch (Exception ex)
        {
            Status(LanguageService.T("Docs.Adjuntos.ErrorEliminar", "No se ha podido eliminar") + ": " + ex.Message, esError: true);
        }
    }

    /// <summary>
    /// Red marks errors and dark green marks success; an empty text simply clears the line.
    /// </summary>
    private void Status(string texto, bool esError)
    {
        _statusText.Text = texto;
        _statusText.Foreground = esError ? Brushes.Red : Brushes.DarkGreen;
    }
}
