/*
 * Creates its own view model and turns its close, message and confirmation requests into closing
 * the window or showing modal dialogs owned by it.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using SolvaDor.Modules.Contabilidad.ViewModels;
using SolvaDor.Modules.Documentos.Services;
using SolvaDor.Shared.I18n;
using SolvaDor.Shared.Views;

namespace SolvaDor.Modules.Contabilidad.Views;

public partial class EjerciciosWindow : Window
{
    public EjerciciosWindow()
    {
        InitializeComponent();
        DataContext = new EjerciciosViewModel();
        if (DataContext is EjerciciosViewModel vm)
        {
            vm.RequestClose += (_, _) => Close();
            vm.SolicitarMensaje += async (_, mensaje) => await DialogoDeAviso.MostrarAsync(this, LanguageService.T("Ejercicios.Cierre.Titulo"), mensaje);
            // The acceptance callback runs only when the user confirms; on refusal nothing is
            // called, so the view model must not assume a reply.
            vm.SolicitarConfirmacion += async (_, peticion) =>
            {
                bool confirmado = await DialogoDeAviso.PreguntarAsync(this, peticion.Titulo, peticion.Pregunta);
                if (confirmado) peticion.SiSeAcepta();
            };
        }
        // The print button opens the listing selector scoped to "Contabilidad".
        BarraRegistro.ImprimirButton.Click += async (_, _) => await DocumentoImpresionLegacyService.MostrarSelectorListadosAsync(this, "Contabilidad");
    }
}
