/*
 * Opens the CRM windows from their menu node ids, passing the current user's name, or "" when
 * nobody is logged in. It also hooks the menu's Opened event to show the CRM startup notice. That
 * notice is skipped when the user may not see node 1141 or when the preferences turn it off.
 * Otherwise it is calculated and recorded for the company, then shown owned by the menu.
 */
using SolvaDor.Modules.Crm.Services;
using SolvaDor.Modules.Dashboard.Models;
using SolvaDor.Modules.Dashboard.Views;
using SolvaDor.Modules.Crm.Views;
using SolvaDor.Shared.Services;

namespace SolvaDor.Modules.Shell.Views;

public partial class MainMenuWindow
{
    private const int NodoAvisoDelCrm = 1141;

    /// <summary>Menú Ventas › CRM.</summary>
    partial void AbrirDeCrm(int id, ref Task? tarea)
    {
        var usuario = AppSession.CurrentUser?.Usuario ?? "";
        // The notice opened from the menu is calculated with an empty company code, unlike the
        // startup one.
        Avalonia.Controls.Window? ventana = id switch
        {
            1064 => new CrmOportunidadesWindow(usuario),
            1065 => new TableroKanbanWindow(usuario),
            1066 => new DashboardWindow(DashboardDepartamento.Crm),
            1131 => new InformesDelCrmWindow(),
            1068 => new EstadosDelCrmWindow(),
            1069 => new ListaDelCrmWindow(motivos: false),
            1070 => new ListaDelCrmWindow(motivos: true),
            NodoAvisoDelCrm => new AvisoDelCrmWindow(AvisoDelCrmAlArrancar.Calcular(usuario, "", DateTime.Now)),
            _ => null,
        };
        if (ventana is null) return;
        ventana.Show();
        tarea = Task.CompletedTask;
    }

    /// <summary>El aviso del CRM sale una vez por empresa, al abrirse el menú, si hay algo que enseñar.</summary>
    partial void AlAbrirCrm()
    {
        Opened += (_, _) =>
        {
            // A missing node does not block the notice; only a node the user is not allowed to see
            // does.
            if (Nodo(NodoAvisoDelCrm) is { } permiso && !SolvaDor.Modules.Seguridad.Services.PermisosContexto.EsVisible(permiso)) return;
            if (!PreferenciasDelCrmAlmacen.SaleElAvisoAlArrancar()) return;
            var empresa = AppSession.CurrentCompany?.Codigo ?? "";
            var usuario = AppSession.CurrentUser?.Usuario ?? "";
            var aviso = AvisoDelCrmAlArrancar.Calcular(usuario, empresa, DateTime.Now);
            // The company is recorded even when there turns out to be nothing to show.
            AvisoDelCrmAlArrancar.Apuntar(empresa);
            if (!aviso.HayQueEnsenar) return;
            var ventana = new AvisoDelCrmWindow(aviso);
            ventana.Closed += (_, _) =>
            {
                // The opportunities list opens only if the notice asked for it before closing.
                if (ventana.AbrirLasOlvidadas) new CrmOportunidadesWindow(usuario, entrarEnLasOlvidadas: true).Show();
            };
            ventana.Show(this);
        };
    }
}
