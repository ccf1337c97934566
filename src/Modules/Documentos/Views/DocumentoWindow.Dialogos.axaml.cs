/*
 * Builds modal dialogs in code for the document window: a delete confirmation that summarises the
 * current document, a PVP entry box whose text is handed to the view model, and a generic
 * accept/cancel prompt. Each one creates a Window, wires its buttons to Close with a result and
 * awaits ShowDialog with this window as owner, so the caller gets the choice back as a task
 * result. Static helpers classify buttons as delete or new actions by case-insensitive keyword
 * matching on their name, content text or tooltip. Another helper builds a right-aligned cell
 * bound to Cantidad.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using SolvaDor.Modules.Documentos.ViewModels;
using SolvaDor.Shared.I18n;
using ZXing;
using ZXing.Common;
using Avalonia.Media.Imaging;
using System;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using System.Linq;
using System.Threading.Tasks;

namespace SolvaDor.Modules.Documentos.Views;

public partial class DocumentoWindow : Window
{

    /// <summary>
    /// Returns true if any of the three texts contains Eliminar, Borrar or Delete. For example, a
    /// button named "btnBorrarLinea" matches through its name even when its content is only an
    /// icon. A missing name, content or tooltip becomes an empty string, which matches nothing.
    /// Non-string content is compared through its ToString result.
    /// </summary>
    private static bool EsBotonEliminar(Button boton)
    {
        var nombre = boton.Name ?? string.Empty;
        var contenido = boton.Content?.ToString() ?? string.Empty;
        var ayuda = ToolTip.GetTip(boton)?.ToString() ?? string.Empty;

        return ContieneAlguno(nombre, "Eliminar", "Borrar", "Delete")
            || ContieneAlguno(contenido, "Eliminar", "Borrar", "Delete")
            || ContieneAlguno(ayuda, "Eliminar", "Borrar", "Delete");
    }

    /// <summary>
    /// Uses the same three sources as EsBotonEliminar but checks only for "Nuevo". It is a
    /// substring match that ignores case, so "btnNuevoCliente" and "NUEVO" both count.
    /// </summary>
    private static bool EsBotonNuevo(Button boton)
    {
        var nombre = boton.Name ?? string.Empty;
        var contenido = boton.Content?.ToString() ?? string.Empty;
        var ayuda = ToolTip.GetTip(boton)?.ToString() ?? string.Empty;

        return ContieneAlguno(nombre, "Nuevo")
            || ContieneAlguno(contenido, "Nuevo")
            || ContieneAlguno(ayuda, "Nuevo");
    }

    /// <summary>
    /// True when at least one word occurs anywhere in texto, with case ignored. With no words, Any
    /// returns false. texto must not be null, which is why callers replace null with string.Empty.
    /// </summary>
    private static bool ContieneAlguno(string texto, params string[] palabras)
    {
        return palabras.Any(p => texto.Contains(p, StringComparison.OrdinalIgnoreCase));
    }

    private static TextBlock CrearCeldaCantidad()
    {
        var celda = new TextBlock
        {
            TextAlignment = TextAlignment.Right,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Center
        };
        // Text is bound to Cantidad on whatever DataContext the cell inherits, such as the row
        // item it is placed in. Changes to that property update the cell.
        celda.Bind(TextBlock.TextProperty, new Binding("Cantidad"));
        return celda;
    }

/// <summary>
/// Resolves to true only when "Sí, eliminar" is clicked. Cancel returns false, and so does closing
/// the window another way, because ShowDialog then yields the default for bool.
/// </summary>
private async Task<bool> ConfirmarEliminacionDocumentoAsync(DocumentoViewModel vm)
{
    const string titulo = "Confirmar eliminación";
    // The values are read from vm once, when the message is built. The text does not follow later
    // changes while the dialog is open.
    var mensaje = $"¿Seguro que quieres eliminar este documento?\n\nCliente: {vm.CodCliente} - {vm.NombreCliente}\nDocumento: {vm.TextoTipoDocumento} {vm.NumeroDocumento}\nSección: {vm.Seccion}\nLíneas: {vm.Lineas.Count}\n\nSe regularizará stock/previsión línea a línea y se mantendrá el hueco de numeración.";

    var dialogo = new Window
    {
        Title = titulo,
        Width = 560,
        Height = 330,
        MinWidth = 520,
        MinHeight = 300,
        WindowStartupLocation = WindowStartupLocation.CenterOwner,
        CanResize = false,
        Background = Brushes.White
    };

    var eliminar = new Button
    {
        Content = "Sí, eliminar",
        Width = 130,
        Height = 36,
        Background = Brushes.IndianRed,
        Foreground = Brushes.White
    };

    eliminar.Click += (_, _) =>
    {
        dialogo.Close(true);
    };

    var cancelar = new Button
    {
        Content = "Cancelar",
        Width = 110,
        Height = 36
    };

    cancelar.Click += (_, _) =>
    {
        dialogo.Close(false);
    };

    dialogo.Content = new Border
    {
        Padding = new Thickness(18),
        Child = new StackPanel
        {
            Spacing = 12,
            Children =
            {
                new TextBlock
                {
                    Text = titulo,
                    FontSize = 20,
                    FontWeight = FontWeight.Bold,
                    Foreground = Brushes.DarkRed
                },
                new TextBlock
                {
                    Text = mensaje,
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 0, 0, 16)
                },
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    Spacing = 10,
                    Children =
                    {
                        eliminar,
                        cancelar
                    }
                }
            }
        }
    };

    // The dialog is modal to this window, and the await resumes once Close has supplied the
    // result.
    return await dialogo.ShowDialog<bool>(this);
}

/// <summary>
/// Muestra un cuadro de diálogo para introducir el PVP y lo aplica a la línea.
/// </summary>
private async Task EditarPvpConDialogoAsync(DocumentoViewModel vm)
{
    // Any exception from building, showing or applying the dialog is caught and discarded. The
    // awaiting caller therefore always completes normally and gets no error signal.
    try
    {
        var inputTextBox = new TextBox
        {
            Width = 250,
            Text = string.Empty,
            HorizontalAlignment = HorizontalAlignment.Left
        };

        var btnOk = new Button
        {
            Content = LanguageService.T("Documento.Pvp.Aceptar", "Aceptar"),
            Width = 100,
            Height = 32,
            Margin = new Thickness(0, 0, 8, 0),
            Classes = { "principal" }
        };

        var btnCancel = new Button
        {
            Content = LanguageService.T("Documento.Pvp.Cancelar", "Cancelar"),
            Width = 100,
            Height = 32
        };

        var dialogo = new Window
        {
            Title = LanguageService.T("Documento.Pvp.Titulo", "Introduce el precio venta público"),
            Width = 420,
            SizeToContent = SizeToContent.Height,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            CanResize = false,
            Background = Brushes.White,
            Content = new Border
            {
                Padding = new Thickness(16),
                Child = new StackPanel
                {
                    Spacing = 10,
                    Children =
                    {
                        new TextBlock
                        {
                            Text = LanguageService.T("Documento.Pvp.Etiqueta", "Introduce el PVP")
                        },
                        inputTextBox,
                        new StackPanel
                        {
                            Orientation = Orientation.Horizontal,
                            HorizontalAlignment = HorizontalAlignment.Right,
                            Children =
                            {
                                btnOk,
                                btnCancel
                            }
                        }
                    }
                }
            }
        };

        // OK returns the raw, unparsed text, and Cancel returns null. Closing the window through
        // its frame also gives null, because that is the default for string.
        btnOk.Click += (_, _) => dialogo.Close(inputTextBox.Text);
        btnCancel.Click += (_, _) => dialogo.Close(null);

        inputTextBox.KeyDown += (_, e) =>
        {
            // Enter behaves like OK and Escape like Cancel. Setting Handled stops either key from
            // also reaching other handlers.
            if (e.Key == Key.Return)
            {
                e.Handled = true;
                dialogo.Close(inputTextBox.Text);
            }
            else if (e.Key == Key.Escape)
            {
                e.Handled = true;
                dialogo.Close(null);
            }
        };

        // Enfocar el TextBox al abrir
        dialogo.Opened += (_, _) =>
            Dispatcher.UIThread.Post(() =>
            {
                // Focus is posted to the dispatcher at Input priority instead of being set
                // directly in Opened, so it runs on a later dispatcher pass after the open has
                // finished.
                inputTextBox.Focus(NavigationMethod.Tab);
                inputTextBox.SelectAll();
            }, DispatcherPriority.Input);

        var resultado = await dialogo.ShowDialog<string>(this);

        // Null, empty or whitespace-only results are ignored, so a cancel leaves the line
        // untouched.
        if (!string.IsNullOrWhiteSpace(resultado))
        {
            // The combo box is refreshed only when AplicarPvpConIva reports success. A rejected
            // value leaves the UI as it was.
            if (vm.AplicarPvpConIva(resultado))
            {
                // FindControl returns null if no control has that name, and then the refresh is
                // skipped.
                var comboBox = this.FindControl<ComboBox>("LineaPrecioComboBox");
                if (comboBox != null)
                {
                    // Copies the view model's LineaPrecio into the combo text and moves focus
                    // there, so the user sees the value that resulted from the entered PVP.
                    comboBox.Text = vm.LineaPrecio;
                    comboBox.Focus(NavigationMethod.Unspecified);
                }
            }
        }
    }
    catch (Exception)
    {
    }
}

/// <summary>
/// Generic confirmation prompt. It resolves to true for Aceptar, and to false for Cancelar or when
/// the window is closed without choosing. Unlike the PVP dialog, its button texts are fixed and do
/// not go through LanguageService.
/// </summary>
private async Task<bool> MostrarDialogoAsync(string titulo, string mensaje)
{
    var dialogo = new Window
    {
        Title = titulo,
        Width = 540,
        Height = 240,
        WindowStartupLocation = WindowStartupLocation.CenterOwner,
        CanResize = false,
        Background = Brushes.White
    };

    var btnAceptar = new Button
    {
        Content = "Aceptar",
        Width = 110,
        Height = 34,
        Margin = new Thickness(0, 0, 8, 0),
    };
    btnAceptar.Click += (_, _) => dialogo.Close(true);

    var btnCancelar = new Button
    {
        Content = "Cancelar",
        Width = 110,
        Height = 34,
    };
    btnCancelar.Click += (_, _) => dialogo.Close(false);

    dialogo.Content = new Border
    {
        Padding = new Thickness(18),
        Child = new StackPanel
        {
            Spacing = 12,
            Children =
            {
                new TextBlock { Text = titulo, FontSize = 18, FontWeight = FontWeight.Bold },
                new TextBlock { Text = mensaje, TextWrapping = TextWrapping.Wrap },
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    Children =
                    {
                        btnAceptar,
                        btnCancelar
                    }
                }
            }
        }
    };

    return await dialogo.ShowDialog<bool>(this);
}
}
