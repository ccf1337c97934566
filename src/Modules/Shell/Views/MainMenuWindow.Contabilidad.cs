/*
 * Maps each Contabilidad › Analítica node id to a new window, shows it non-modally and reports a
 * completed task. Any other id leaves tarea null, so the dispatcher goes on to the next module.
 */
using SolvaDor.Modules.Contabilidad.Views;

namespace SolvaDor.Modules.Shell.Views;

public partial class MainMenuWindow
{
    /// <summary>Menú Contabilidad › Analítica: sus ventanas no están en el catálogo de ventanas.</summary>
    partial void AbrirDeContabilidad(int id, ref Task? tarea)
    {
        Avalonia.Controls.Window? ventana = id switch
        {
            1133 => new PanelesAnaliticaWindow(),
            1134 => new InformesAnaliticaWindow(),
            1135 => new PlantillasRepartoWindow(),
            1136 => new ReglasAnaliticaWindow(),
            1137 => new RepartosPeriodicosWindow(),
            1138 => new ImportarAnaliticaWindow(),
            1139 => new PresupuestosWindow(),
            1142 => new UnidadesAnaliticaWindow(),
            1140 => new PanelResumenAnaliticaWindow(),
            _ => null,
        };
        if (ventana is null) return;
        ventana.Show();
        tarea = Task.CompletedTask;
    }
}
