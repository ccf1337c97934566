/*
 * Window constructor that loads its XAML layout, then binds the window to a new
 * EjecutarAmortizacionesViewModel.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using SolvaDor.Modules.Contabilidad.ViewModels;

namespace SolvaDor.Modules.Contabilidad.Views;

public partial class EjecutarAmortizacionesWindow : Window
{
    public EjecutarAmortizacionesWindow()
    {
        InitializeComponent();
        // Each window instance gets its own fresh view model, so open windows never share state.
        DataContext = new EjecutarAmortizacionesViewModel();
    }
}
