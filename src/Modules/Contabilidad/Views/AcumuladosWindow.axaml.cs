using Avalonia.Controls;
using SolvaDor.Modules.Contabilidad.Repositories;
using SolvaDor.Shared.Services;

namespace SolvaDor.Modules.Contabilidad.Views;

/// <summary>
/// Ventana que muestra los acumulados de una subcuenta.
/// </summary>
public partial class AcumuladosWindow : Window
{
    /// <summary>
    /// Constructor por defecto (para compatibilidad con XAML sin parámetros).
    /// </summary>
    public AcumuladosWindow() : this(string.Empty) { }

    /// <summary>
    /// Constructor con parámetros para cargar los acumulados de una cuenta específica.
    /// </summary>
    /// <param name="codCuenta">Código de la subcuenta a consultar.</param>
    public AcumuladosWindow(string codCuenta)
    {
        InitializeComponent();

        // With the parameterless constructor, both queries run with an empty account code.
        var repo = new AccessAsientoRepository();
        TxtCodCuenta.Text = codCuenta;
        TxtTitulo.Text = repo.ObtenerTituloCuenta(codCuenta);
        AcumuladosGrid.ItemsSource = repo.ObtenerAcumulados(codCuenta);
        // The layout is applied after the columns exist and the data is bound, so restored widths
        // override the XAML defaults.
        DataGridLayoutService.AplicarDiseno(AcumuladosGrid, "AcumuladosWindow.AcumuladosGrid");
        // Saving on Closing persists widths the user changed while the window was open; the same
        // key as the restore above keeps both pointing at one stored layout.
        Closing += (_, _) =>
            DataGridLayoutService.GuardarDiseno(AcumuladosGrid, "AcumuladosWindow.AcumuladosGrid");
    }
}
