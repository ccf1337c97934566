/*
 * Avalonia window that loads its XAML layout and binds it to its own new PredefinidosViewModel.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using SolvaDor.Modules.Contabilidad.ViewModels;

namespace SolvaDor.Modules.Contabilidad.Views;

public partial class PredefinidosWindow : Window
{
    public PredefinidosWindow()
    {
        InitializeComponent();
        // Each window gets a separate view model, so state isn't shared between open windows.
        DataContext = new PredefinidosViewModel();
    }
}
