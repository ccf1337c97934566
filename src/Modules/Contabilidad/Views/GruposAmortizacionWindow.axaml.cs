/*
 * Window that builds its own view model and closes itself whenever that view model raises
 * RequestClose.
 */
using Avalonia.Controls;
using SolvaDor.Modules.Contabilidad.ViewModels;

namespace SolvaDor.Modules.Contabilidad.Views;

public partial class GruposAmortizacionWindow : Window
{
    public GruposAmortizacionWindow()
    {
        InitializeComponent();
        base.DataContext = new GruposAmortizacionViewModel();
        // The type check gives a typed reference for subscribing to RequestClose.
        if (base.DataContext is GruposAmortizacionViewModel vm)
            vm.RequestClose += (_, _) => Close();
    }
}
