/*
 * Avalonia window that loads its markup, gives each instance a new view model, and closes when the
 * cancel handler runs.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using SolvaDor.Modules.Documentos.ViewModels;

namespace SolvaDor.Modules.Documentos.Views;

public partial class NumerarFacturasProveedorWindow : Window
{
    public NumerarFacturasProveedorWindow()
    {
        InitializeComponent();
        // A new view model per window means nothing carries over from an earlier opening.
        DataContext = new NumerarFacturasProveedorViewModel();
    }

    private void Cancelar_Click(object? sender, RoutedEventArgs e)
    {
        Close();
    }
}
