using System.Collections.Generic;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Interactivity;
using SolvaDor.Modules.Documentos.Models;

namespace SolvaDor.Modules.Documentos.Views;

/// <summary>Modal de selección de una de las direcciones del cliente (código, destinatario, dirección, código
/// postal y provincia) para aplicarla a un documento. Al elegir cierra devolviendo la dirección seleccionada;
/// al cerrar sin elegir devuelve null.</summary>
public partial class DireccionesDocumentoWindow : Window
{
    /// <summary>Null cuando se cierra sin elegir una dirección.</summary>
    public DireccionDocumento? DireccionSeleccionada { get; private set; }

    public DireccionesDocumentoWindow()
    {
        InitializeComponent();
    }

    /// <summary>Carga las direcciones del cliente en la grilla y preselecciona la que coincide con el
    /// <paramref name="codigoActual"/> de la cabecera (o, si ninguna coincide, preselecciona la primera).</summary>
    public DireccionesDocumentoWindow(IEnumerable<DireccionDocumento> direcciones, string? codigoActual) : this()
    {
        var lista = direcciones.ToList();
        DireccionesGrid.ItemsSource = lista;
        // Falls back to the first address when none matches codigoActual, including when it is
        // null; with an empty list the selection stays null.
        var seleccion = lista.FirstOrDefault(d => d.CodDireccion == codigoActual) ?? lista.FirstOrDefault();
        DireccionesGrid.SelectedItem = seleccion;
    }

    private void Elegir_Click(object? sender, RoutedEventArgs e) => ElegirActual();

    /// <summary>
    /// Double-tap anywhere on the grid chooses the current selection, which may not be the row
    /// under the pointer.
    /// </summary>
    private void DireccionesGrid_DoubleTapped(object? sender, Avalonia.Input.TappedEventArgs e) => ElegirActual();

    private void ElegirActual()
    {
        // With no row selected this is null, so Elegir closes just as Cerrar does and the caller
        // must handle null.
        DireccionSeleccionada = DireccionesGrid.SelectedItem as DireccionDocumento;
        Close(DireccionSeleccionada);
    }

    private void Cerrar_Click(object? sender, RoutedEventArgs e) => Close(null);
}
