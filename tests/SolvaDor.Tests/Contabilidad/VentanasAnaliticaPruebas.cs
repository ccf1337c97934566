using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using SolvaDor.Modules.Contabilidad.Repositories;
using SolvaDor.Modules.Contabilidad.Views;
using SolvaDor.Shared.Contabilidad;
using Xunit;

namespace SolvaDor.Tests.Contabilidad;

/// <summary>Las ventanas de la analítica, abiertas sobre la empresa de pruebas y pulsando sus botones.</summary>
[Collection("EmpresaContabilidad")]
public sealed class VentanasAnaliticaPruebas
{
    /// <summary>ANA-07: al elegir un reparto «a peso de lo que tienen», la ficha lo enseña así y al guardarlo sigue siéndolo.</summary>
    [AvaloniaFact]
    public async Task ElRepartoAPesoSeQuedaAPeso()
    {
        EmpresaContabilidad.Activar(EmpresaContabilidad.BaseDatosAnalitica);
        var repo = new AccessAnaliticaRepository();
        repo.GuardarElInterruptor(true);
        if (!repo.ObtenerCentros().Any(c => c.CodCentro == "COMUNV"))
            repo.GuardarCentro(new CentroDeCoste { CodCentro = "COMUNV", Nombre = "Común de la ventana", Tipo = TipoDeCentro.Comun, CodEje = "1", Activo = true }, true);
        var id = repo.GuardarReparto(new RepartoPeriodico { Nombre = "A peso (ventana)", CodEje = "1", Orden = 90, CodCentroOrigen = "COMUNV",
            Como = ComoRepartePeriodico.APesoDeLoQueTienen, Frecuencia = FrecuenciaDelReparto.Mensual, Activo = true }, true);

        var ventana = new RepartosPeriodicosWindow();
        ventana.Show();
        for (int i = 0; i < 10; i++) { Dispatcher.UIThread.RunJobs(); await Task.Delay(20); }
        var rejilla = ventana.GetLogicalDescendants().OfType<DataGrid>().First();
        rejilla.SelectedItem = rejilla.ItemsSource!.Cast<RepartosPeriodicosWindow.FilaReparto>().Single(f => f.Id == id);
        Dispatcher.UIThread.RunJobs();

        var aPeso = ReglasRepartosPeriodicos.ComoSeDiceComoReparte(ComoRepartePeriodico.APesoDeLoQueTienen);
        Assert.Contains(ventana.GetLogicalDescendants().OfType<ComboBox>(), c => Equals(c.SelectedItem, aPeso));
        ventana.GetLogicalDescendants().OfType<Button>().Single(b => b.Content as string == "Guardar el reparto").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Dispatcher.UIThread.RunJobs();
        Assert.Equal(ComoRepartePeriodico.APesoDeLoQueTienen, repo.ObtenerRepartos().Single(r => r.IdDefinicion == id).Como);
        ventana.Close();
    }
}
