/*
 * Opens every accounting and analytics window over the test company in headless Avalonia, lets the
 * UI dispatcher run for about a second, checks each one is visible and then closes them all.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using SolvaDor.Modules.Bancos.Views;
using SolvaDor.Modules.Contabilidad.Views;
using Xunit;

namespace SolvaDor.Tests.Contabilidad;

/// <summary>Las ventanas de la contabilidad y la analítica se abren sobre la empresa de pruebas.</summary>
[Collection("EmpresaContabilidad")]
public sealed class VentanasContabilidadPruebas
{
    [AvaloniaFact]
    public async Task LasVentanasSeAbren()
    {
        // Runs before any window is built, so every window is created with the test company
        // already active in the session.
        EmpresaContabilidad.Activar();
        var ventanas = new List<Window>
        {
            new AsientosWindow(), new EjerciciosWindow(), new PlanContableWindow(), new SubCuentasWindow(), new ConceptosWindow(),
            new PredefinidosWindow(), new BalancesOficialesWindow(), new InmovilizadoWindow(), new GruposAmortizacionWindow(), new ConceptosAmortWindow(),
            new UbicacionesWindow(), new EjecutarAmortizacionesWindow(), new ReordenarAsientosWindow(),
            new CentrosCosteWindow(), new PanelesAnaliticaWindow(), new InformesAnaliticaWindow(), new PlantillasRepartoWindow(), new ReglasAnaliticaWindow(),
            new RepartosPeriodicosWindow(), new PresupuestosWindow(), new UnidadesAnaliticaWindow(), new PanelResumenAnaliticaWindow(),
        };
        foreach (var v in ventanas) v.Show();
        // Twenty rounds of running queued dispatcher jobs with a 50 ms pause give about one second
        // for deferred loading before visibility is checked.
        for (int i = 0; i < 20; i++) { Dispatcher.UIThread.RunJobs(); await Task.Delay(50); }
        Assert.All(ventanas, v => Assert.True(v.IsVisible));
        foreach (var v in ventanas) v.Close();
    }
}
