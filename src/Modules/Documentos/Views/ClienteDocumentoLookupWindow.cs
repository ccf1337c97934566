/*
 * A modal picker that lists client or supplier records and closes with the chosen one. The
 * constructor copies the given records once, builds a search box, a list and two buttons, then
 * fills the list through AplicarFiltro, which runs again on every change to the search text.
 * Double-tap, Enter on the list and the accept button all go through Aceptar, which sets Seleccion
 * and closes with the selected record. Cancel closes with null and leaves Seleccion null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using SolvaDor.Modules.Documentos.Models;
using SolvaDor.Shared.I18n;

namespace SolvaDor.Modules.Documentos.Views;

/// <summary>Selector de cliente/proveedor para documentos.</summary>
public sealed class ClienteDocumentoLookupWindow : Window
{
    private readonly List<DocumentoTerceroInfo> _todos;
    private readonly ListBox _lista;
    private readonly TextBox _buscarTextBox;
    public DocumentoTerceroInfo? Seleccion { get; private set; }

    public ClienteDocumentoLookupWindow(IEnumerable<DocumentoTerceroInfo> terceros, string titulo)
    {
        // Copied into a list once, so each filter pass reads the same snapshot instead of
        // enumerating the caller's sequence again.
        _todos = terceros.ToList();
        Title = titulo;
        Width = 620;
        Height = 440;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = new SolidColorBrush(Color.Parse("#D4D0C8"));

        _buscarTextBox = new TextBox
        {
            PlaceholderText = "Buscar por código o nombre",
            Margin = new Thickness(0, 0, 0, 8)
        };
        _buscarTextBox.TextChanged += (_, _) => AplicarFiltro();

        _lista = new ListBox { MinHeight = 300 };
        _lista.DoubleTapped += (_, _) => Aceptar();
        _lista.KeyDown += (_, e) =>
        {
            if (e.Key == Avalonia.Input.Key.Enter)
            {
                Aceptar();
            }
        };

        var aceptarBtn = new Button
        {
            Content = LanguageService.T("Documento.Aceptar", "Aceptar"),
            Width = 110,
            Height = 34
        };
        aceptarBtn.Click += (_, _) => Aceptar();

        var cancelarBtn = new Button
        {
            Content = LanguageService.T("Documento.Cancelar", "Cancelar"),
            Width = 110,
            Height = 34
        };
        cancelarBtn.Click += (_, _) => Close(null);

        Content = new Border
        {
            Padding = new Thickness(12),
            Child = new DockPanel
            {
                Children =
                {
                    _buscarTextBox,
                    _lista,
                    new StackPanel
                    {
                        Orientation = Orientation.Horizontal,
                        HorizontalAlignment = HorizontalAlignment.Right,
                        Spacing = 10,
                        Margin = new Thickness(0, 10, 0, 0),
                        Children = 
                        {
                            aceptarBtn,
                            cancelarBtn
                        }
                    }
                }
            }
        };

        // Both are docked to the top, so the button row, added last and not docked, takes the
        // space left below them.
        DockPanel.SetDock(_buscarTextBox, Dock.Top);
        DockPanel.SetDock(_lista, Dock.Top);
        // Initial fill; without it the list stays empty until the user types.
        AplicarFiltro();
    }

    private void AplicarFiltro()
    {
        var filtro = _buscarTextBox.Text?.Trim() ?? string.Empty;
        IEnumerable<DocumentoTerceroInfo> filtrados = _todos;
        // Blank or whitespace-only search text shows every record, still subject to the cap below.
        if (!string.IsNullOrWhiteSpace(filtro))
        {
            // Case-insensitive substring match on either code or name, so searching "ar" finds a
            // code "AR01" and a name "Martínez".
            filtrados = filtrados.Where(t =>
                t.Codigo.Contains(filtro, StringComparison.OrdinalIgnoreCase)
                || t.Nombre.Contains(filtro, StringComparison.OrdinalIgnoreCase));
        }

        // The list is capped at 300 rows in input order; with 1,000 matches only the first 300
        // appear, and the user must type more to reach the rest.
        _lista.ItemsSource = filtrados.Take(300).ToList();
    }

    private void Aceptar()
    {
        // With nothing selected, accepting does nothing and the window stays open.
        if (_lista.SelectedItem is DocumentoTerceroInfo tercero)
        {
            Seleccion = tercero;
            Close(tercero);
        }
    }
}
