using Avalonia.Controls;
using Avalonia.Platform.Storage;
using SolvaDor.Modules.Cartera.ViewModels;

namespace SolvaDor.Modules.Cartera.Views;

public partial class EfectosWindow : Window
{
    /// <summary>
    /// The handler is attached only if DataContext is already an EfectosViewModel when the
    /// constructor runs.
    /// </summary>
    public EfectosWindow()
    {
        InitializeComponent();

        // Cargar recibo directo cuando el ViewModel esté listo
        if (DataContext is EfectosViewModel vm)
        {
            // Ejecutar después de que la UI se inicialice
            Opened += (_, _) => vm.CargarReciboDirecto();
        }
    }
}
