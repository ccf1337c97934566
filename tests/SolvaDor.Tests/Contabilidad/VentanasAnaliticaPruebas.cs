/*
 * Drives the analytic accounting windows headlessly on a database of their own. Each test switches
 * the analytic module on, prepares data through the repositories, then sets grids and combo boxes
 * and raises Click events as a user would. Results are checked back through the repositories. Work
 * queued on the UI thread is run with Dispatcher.UIThread.RunJobs so that bindings settle before
 * each check. The last test calls a private parsing method through reflection under a
 * comma-decimal culture.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using SolvaDor.Modules.Contabilidad.Models;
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
        // The analytic tests use their own database, so switching the module on with
        // GuardarElInterruptor does not touch the main test company.
        EmpresaContabilidad.Activar(EmpresaContabilidad.BaseDatosAnalitica);
        var repo = new AccessAnaliticaRepository();
        repo.GuardarElInterruptor(true);
        // The centre is created only if it is missing, because the database keeps its rows across
        // tests in the same run.
        if (!repo.ObtenerCentros().Any(c => c.CodCentro == "COMUNV"))
            repo.GuardarCentro(new CentroDeCoste { CodCentro = "COMUNV", Nombre = "Común de la ventana", Tipo = TipoDeCentro.Comun, CodEje = "1", Activo = true }, true);
        // GuardarReparto returns the new definition's id, which is later used to find its grid row
        // and the stored record.
        var id = repo.GuardarReparto(new RepartoPeriodico { Nombre = "A peso (ventana)", CodEje = "1", Orden = 90, CodCentroOrigen = "COMUNV",
            Como = ComoRepartePeriodico.APesoDeLoQueTienen, Frecuencia = FrecuenciaDelReparto.Mensual, Activo = true }, true);

        var ventana = new RepartosPeriodicosWindow();
        ventana.Show();
        // Ten rounds of running queued UI jobs with a short wait in between give the window time
        // to fill its grid before the grid is searched.
        for (int i = 0; i < 10; i++) { Dispatcher.UIThread.RunJobs(); await Task.Delay(20); }
        var rejilla = ventana.GetLogicalDescendants().OfType<DataGrid>().First();
        // Setting SelectedItem directly stands in for a user clicking the row. RunJobs then lets
        // the form fields bind to it.
        rejilla.SelectedItem = rejilla.ItemsSource!.Cast<RepartosPeriodicosWindow.FilaReparto>().Single(f => f.Id == id);
        Dispatcher.UIThread.RunJobs();

        // The expected combo item is the display text that ReglasRepartosPeriodicos gives for the
        // weighted method, not the enum value itself.
        var aPeso = ReglasRepartosPeriodicos.ComoSeDiceComoReparte(ComoRepartePeriodico.APesoDeLoQueTienen);
        Assert.Contains(ventana.GetLogicalDescendants().OfType<ComboBox>(), c => Equals(c.SelectedItem, aPeso));
        // Raising the routed Click event runs the button's handler just as a real click would.
        ventana.GetLogicalDescendants().OfType<Button>().Single(b => b.Content as string == "Guardar el reparto").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Dispatcher.UIThread.RunJobs();
        // Reading the definition back through the repository proves that the saved method is still
        // the weighted one.
        Assert.Equal(ComoRepartePeriodico.APesoDeLoQueTienen, repo.ObtenerRepartos().Single(r => r.IdDefinicion == id).Como);
        ventana.Close();
    }

    /// <summary>ANA-11: Analítica › Importar lee un fichero de centros y otro con el reparto de un apunte, enseña lo que va a pasar y lo graba.</summary>
    [AvaloniaFact]
    public void ImportarCentrosYLaAnaliticaDeUnApunte()
    {
        EmpresaContabilidad.Activar(EmpresaContabilidad.BaseDatosAnalitica);
        var repo = new AccessAnaliticaRepository();
        repo.GuardarElInterruptor(true);
        var fecha = new DateTime(2024, 3, 12);
        // Posts entry 2403 with a 200 debit and a matching 200 credit on the date that the second
        // CSV file refers to.
        new AccessAsientoRepository().GuardarAsiento(new AsientoCabecera { FechaAsiento = fecha, Asiento = 2403, Seccion = "0", Tipo = "" },
        [
            new ApunteLinea { CodCuenta = "6290001", Descripcion = "Para importar", CantidadD = 200m },
            new ApunteLinea { CodCuenta = "5720001", Descripcion = "Banco", CantidadH = 200m },
        ], esNuevo: true);
        // Writes the text to a fresh temporary path ending in .csv and returns that path.
        static string Csv(string texto) { var ruta = Path.GetTempFileName() + ".csv"; File.WriteAllText(ruta, texto); return ruta; }

        var ventana = new ImportarAnaliticaWindow();
        ventana.Show();
        var importar = ventana.GetLogicalDescendants().OfType<Button>().Single(b => b.Content as string == "Importar lo que vale");
        // The file has a semicolon-separated header and two centres, so the preview should mark
        // both rows as created.
        ventana.LeerElFichero(Csv("Código;Nombre;Tipo\nIMPA;Importado A;principal\nIMPB;Importado B;principal\n"));
        Assert.Equal(2, ventana.GetLogicalDescendants().OfType<DataGrid>().Single().ItemsSource!.Cast<ImportarAnaliticaWindow.FilaPrevia>().Count(f => f.Que == "se crea"));
        importar.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Assert.Contains(repo.ObtenerCentros(), c => c.CodCentro == "IMPB" && c.Nombre == "Importado B");

        // Index 2 of the first combo switches the import to per-entry analytic lines. The same
        // index is used later for the entry template.
        ventana.GetLogicalDescendants().OfType<ComboBox>().First().SelectedIndex = 2;
        ventana.LeerElFichero(Csv("Fecha;Asiento;Apunte;Centro;Porcentaje\n12/03/2024;2403;1;IMPA;75\n12/03/2024;2403;1;IMPB;25\n"));
        importar.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        var imputado = repo.ImputacionesDelPeriodo(fecha, fecha, "1").Where(i => i.Asiento == 2403).ToList();
        // The split is 75% and 25% of the 200 debit: 150 and 50.
        Assert.Equal(150m, imputado.Single(i => i.CodCentro == "IMPA").Importe);
        Assert.Equal(50m, imputado.Single(i => i.CodCentro == "IMPB").Importe);
        ventana.Close();
    }

    /// <summary>ANA-11: la plantilla que guarda Analítica › Importar (centros, grupos y apuntes con los pendientes) la lee la propia importación sin la queja de columnas.</summary>
    [AvaloniaFact]
    public void LaPlantillaDeImportarSeLeeConSusTitulos()
    {
        EmpresaContabilidad.Activar(EmpresaContabilidad.BaseDatosAnalitica);
        new AccessAnaliticaRepository().GuardarElInterruptor(true);
        new AccessAsientoRepository().GuardarAsiento(new AsientoCabecera { FechaAsiento = DateTime.Today, Asiento = 3511, Seccion = "0", Tipo = "" },
        [
            new ApunteLinea { CodCuenta = "6290001", Descripcion = "Pendiente de la plantilla", CantidadD = 80m },
            new ApunteLinea { CodCuenta = "5720001", Descripcion = "Banco", CantidadH = 80m },
        ], esNuevo: true);

        var ventana = new ImportarAnaliticaWindow();
        ventana.Show();
        var que = ventana.GetLogicalDescendants().OfType<ComboBox>().First();
        var previa = ventana.GetLogicalDescendants().OfType<DataGrid>().Single();
        // For kinds 0 and 1, the template saved by the window is read straight back. Each preview
        // should show two rows, with no complaint about the columns.
        foreach (var cual in new[] { 0, 1 })
        {
            que.SelectedIndex = cual;
            var ruta = Path.GetTempFileName() + ".xlsx";
            ventana.GuardarLaPlantilla(ruta);
            ventana.LeerElFichero(ruta);
            Assert.Equal(2, previa.ItemsSource!.Cast<ImportarAnaliticaWindow.FilaPrevia>().Count());
        }
        que.SelectedIndex = 2;
        var apuntes = Path.GetTempFileName() + ".xlsx";
        ventana.GuardarLaPlantilla(apuntes);
        ventana.LeerElFichero(apuntes);
        // The entry template lists pending entries, so the one just posted appears as 3511/1 with
        // its account in the detail.
        Assert.Contains(previa.ItemsSource!.Cast<ImportarAnaliticaWindow.FilaPrevia>(), f => f.Codigo.EndsWith(" 3511/1") && f.Detalle.Contains("6290001"));
        ventana.Close();
    }

    /// <summary>En los presupuestos, con una cultura de coma decimal, «1.5» es uno y medio y «1.234,56» sigue valiendo lo suyo.</summary>
    [Fact]
    public void ElImporteConPuntoDecimalSeLeeBienEnLosPresupuestos()
    {
        var antes = System.Globalization.CultureInfo.CurrentCulture;
        // es-ES uses a comma as the decimal separator, which is the case this test covers. The
        // previous culture is restored in the finally block.
        System.Globalization.CultureInfo.CurrentCulture = new System.Globalization.CultureInfo("es-ES");
        try
        {
            // LoTecleado is a private static method, so it is fetched through reflection. It
            // should read "1.5" as 1.5 and "1.234,56" as 1234.56.
            var leer = typeof(PresupuestosWindow).GetMethod("LoTecleado", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic)!;
            Assert.Equal((1.5m, 1234.56m), ((decimal)leer.Invoke(null, ["1.5"])!, (decimal)leer.Invoke(null, ["1.234,56"])!));
        }
        finally { System.Globalization.CultureInfo.CurrentCulture = antes; }
    }
}
