/*
 * Avalonia window that loads its markup-defined controls, binds them to a view model and closes
 * from its cancel handler.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using SolvaDor.Modules.Contabilidad.ViewModels;

namespace SolvaDor.Modules.Contabilidad.Views;

public partial class ReordenarAsientosWindow : Window
{
    public ReordenarAsientosWindow()
    {
        InitializeComponent();
        // Each window gets a new view model, so none is shared between openings.
        DataContext = new ReordenarAsientosViewModel();
    }

    private void Cancelar_Click(object? sender, RoutedEventArgs e) => Close();
}
