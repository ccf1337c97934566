using System;
using Avalonia.Controls;
using SolvaDor.Modules.Contabilidad.ViewModels;
using SolvaDor.Modules.Documentos.Services;
using SolvaDor.Shared.Views;

namespace SolvaDor.Modules.Contabilidad.Views
{
    // Mantenimiento de SubCuentas. La ventana se cierra a petición del ViewModel
    // e Imprimir abre el selector de listados de Contabilidad.
    public partial class SubCuentasWindow : Window
    {
        public SubCuentasWindow()
        {
            // InitializeComponent must run first, because it creates BarraRegistro, which the
            // Click subscription below uses.
            InitializeComponent();
            DataContext = new SubCuentasViewModel();
            if (DataContext is SubCuentasViewModel viewModel)
            {
                // The ViewModel cannot close the window itself, so it raises RequestClose and the
                // window closes in response.
                viewModel.RequestClose += (_, _) => Close();
            }
            BarraRegistro.ImprimirButton.Click += async (_, _) =>
                await DocumentoImpresionLegacyService.MostrarSelectorListadosAsync(this, "Contabilidad", null);
        }

        // Los botones de la barra inferior abren el extracto o los acumulados
        // de la subcuenta actual (CodCuenta del ViewModel).
        private async void Extracto_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            var subcuenta = await CuentaElegidaOAviso();
            if (subcuenta == null)
            {
                return;
            }
            // El extracto puede abrir el asiento de una línea; la ventana del
            // asiento se crea aquí.
            new ExtractoWindow(subcuenta, (fecha, numero, seccion) =>
                new AsientosWindow(fecha, numero, seccion).Show()).Show();
        }

        private async void Acumulados_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            var subcuenta = await CuentaElegidaOAviso();
            if (subcuenta == null)
            {
                return;
            }
            new AcumuladosWindow(subcuenta).Show();
        }

        private async System.Threading.Tasks.Task<string?> CuentaElegidaOAviso()
        {
            // La subcuenta sale del CodCuenta del ViewModel; si está vacía se
            // avisa y se devuelve null.
            var subcuenta = (DataContext as SubCuentasViewModel)?.CodCuenta ?? "";
            // A code made only of spaces counts as no selection, so it gets the same warning as
            // null or empty.
            if (!string.IsNullOrWhiteSpace(subcuenta))
            {
                // The code is passed on trimmed, so padding typed in the text box never reaches
                // the statement or totals windows.
                return subcuenta.Trim();
            }
            // The caller gets null only after the warning dialog is closed, and then opens
            // nothing.
            await DialogoDeAviso.MostrarAsync(
                this,
                SolvaDor.Shared.I18n.LanguageService.T("SubCuentas.Boton.Extracto"),
                SolvaDor.Shared.I18n.LanguageService.T("SubCuentas.Aviso.ElijaSubcuenta"));
            return null;
        }

    }
}
