/*
 * Avalonia window that creates its own view model as data context and closes itself whenever that
 * view model raises its close request.
 */
using Avalonia.Controls;
using SolvaDor.Modules.Contabilidad.ViewModels;

namespace SolvaDor.Modules.Contabilidad.Views;

public partial class InmovilizadoWindow : Window
{
    public InmovilizadoWindow()
    {
        InitializeComponent();
        DataContext = new InmovilizadoViewModel();
        if (DataContext is InmovilizadoViewModel vm)
            vm.RequestClose += (_, _) => Close();
    }
}
