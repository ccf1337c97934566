/*
 * Handles three Utilidades entries: changing company, limitations and licence. The last two open
 * as modal dialogs, and their task is returned. Changing company works in this order: ask for the
 * new company, close the other windows, log the disconnection from the old one, switch the session
 * and reload the runtime context. It then logs the new connection, initializes permissions and
 * rebuilds the menu.
 */
using Avalonia.Controls;
using SolvaDor.Modules.Documentos.Repositories;
using SolvaDor.Modules.Licencias.Views;
using SolvaDor.Modules.Seguridad.Repositories;
using SolvaDor.Modules.Seguridad.Services;
using SolvaDor.Modules.Seguridad.Views;
using SolvaDor.Shared.Models;
using SolvaDor.Shared.Services;

namespace SolvaDor.Modules.Shell.Views;

public partial class MainMenuWindow
{
    private const int NodoCambiarEmpresa = 1105;
    private const int NodoLimitaciones = 1108;
    private const int NodoLicencia = 1143;

    partial void AbrirDeSeguridad(int id, ref Task? tarea)
    {
        // Any other id gives null, so the dispatcher keeps looking.
        tarea = id switch
        {
            NodoCambiarEmpresa => CambiarEmpresaAsync(),
            NodoLimitaciones => new LimitacionesWindow(false).ShowDialog(this),
            NodoLicencia => new LicenciaWindow().ShowDialog(this),
            _ => null,
        };
    }

    /// <summary>
    /// Menú Utilidades › Cambiar empresa: se elige otra empresa (avisando de que se cierran las
    /// ventanas abiertas), se deja la sesión en ella como al entrar y se rehace el menú.
    /// </summary>
    private async Task CambiarEmpresaAsync()
    {
        var anterior = AppSession.CurrentCompany;
        var repositorio = new PermisosRepository();
        var elegida = await new EmpresaSelectionWindow(repositorio.ObtenerEmpresas(), esCambioDeEmpresa: true)
            .ShowDialog<EmpresaInfo?>(this);
        if (elegida is null) return;

        // Windows close only after a company is chosen, so cancelling leaves everything open.
        // ToList copies the list because closing windows changes it.
        if (Avalonia.Application.Current?.ApplicationLifetime is Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime escritorio)
            foreach (var ventana in escritorio.Windows.Where(v => v != this).ToList()) ventana.Close();

        if (anterior is not null) new AccessVitacoraRepository().RegistrarDesconexionEnEmpresa(anterior);
        AppSession.SetCompany(elegida);
        await SolvaDor.Shared.Context.SolvaDorRuntimeContext.Current.RecargarAsync();
        // Failures while logging or initializing permissions are swallowed, so the switch still
        // completes and the menu is rebuilt.
        try { new AccessVitacoraRepository().RegistrarConexion(elegida.NombreEmpresa); } catch { }
        var usuario = AppSession.CurrentUser;
        try { PermisosContexto.Inicializar(elegida.Codigo, usuario?.IdUsuario ?? 0, usuario?.Administrador == true); } catch { }
        // This goes last because menu visibility depends on the PermisosContexto just initialized.
        Construir();
    }
}
