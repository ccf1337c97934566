// Entra cuando ModelosHaciendaViewModel esté en la compilación (espera a AccessInmovilizadoRepository de Contabilidad): quitar el #if.
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using SolvaDor.Modules.Impresos.ModelosHacienda.ViewModels;
using SolvaDor.Modules.Impresos.ModelosHacienda.Views;
using Xunit;

namespace SolvaDor.Tests.Impresos;

/// <summary>HAC-01 y HAC-05: la ventana de modelos de Hacienda sobre las facturas de la empresa de pruebas.</summary>
[Collection("EmpresaImpresos")]
public class ModelosHaciendaVentanaPruebas
{
    [AvaloniaFact]
    public void Modelo303_del_trimestre_y_su_resumen_exportado()
    {
        EmpresaImpresos.Activar();
        var vm = (ModelosHaciendaViewModel)new ModelosHaciendaWindow().DataContext!;
        vm.Ejercicio303 = DateTime.Today.Year.ToString();
        vm.Periodo303 = $"{(DateTime.Today.Month - 1) / 3 + 1}T";

        vm.ExportarResumen303Command.Execute(null);
        Assert.Equal("Calcule antes de exportar el resumen.", vm.Mensaje303);

        vm.Calcular303Command.Execute(null);
        Assert.Equal(252m, vm.Resultado303!.CuotaDevengada);     // 210 + 42
        Assert.Equal(105m, vm.Resultado303.TotalADeducir);

        vm.RutaExportacion = "";
        vm.ExportarResumen303Command.Execute(null);
        Assert.StartsWith("Elija primero una carpeta de exportación", vm.Mensaje303);

        vm.RutaExportacion = Path.GetTempPath();
        vm.ExportarResumen303Command.Execute(null);
        string fichero = Path.Combine(Path.GetTempPath(), $"Modelo303_{vm.Ejercicio303}_{vm.Periodo303}.txt");
        Assert.Contains("IVA DEVENGADO", File.ReadAllText(fichero));
    }

    [AvaloniaFact]
    public void Modelo347_genera_el_fichero_y_queda_en_el_historial()
    {
        EmpresaImpresos.Activar();
        var vm = new ModelosHaciendaViewModel { RutaExportacion = Path.GetTempPath(), Ejercicio347 = (DateTime.Today.Year - 1).ToString() };

        vm.Calcular347Command.Execute(null);
        Assert.Equal("4300000001", Assert.Single(vm.Resultado347!.Clientes).CodTercero);
        vm.Generar347Command.Execute(null);

        var declaracion = Assert.Single(vm.Historial, d => d.Modelo == "347");
        Assert.True(File.Exists(declaracion.RutaFichero));
        vm.DeclaracionSeleccionada = declaracion;
        vm.EliminarDeclaracionHistorialCommand.Execute(null);
        Assert.DoesNotContain(vm.Historial, d => d.Modelo == "347");
    }

    /// <summary>HAC-03: el periodo del 347 elegido en la ventana acota el cálculo y queda en su entrada del historial.</summary>
    [AvaloniaFact]
    public void Modelo347_del_periodo_elegido_en_la_ventana()
    {
        EmpresaImpresos.Activar();
        var ventana = new ModelosHaciendaWindow();
        ventana.Show();
        var vm = (ModelosHaciendaViewModel)ventana.DataContext!;
        vm.RutaExportacion = Path.GetTempPath();
        vm.Ejercicio347 = (DateTime.Today.Year - 1).ToString();
        ventana.GetLogicalDescendants().OfType<TabItem>().Single(t => Equals(t.Header, "347")).IsSelected = true;
        Dispatcher.UIThread.RunJobs();

        // El trimestre que no es el de la factura del año pasado (la única de ese año, de más del umbral).
        string otro = $"{((DateTime.Today.Month - 1) / 3 + 1) % 4 + 1}T";
        var periodo = ventana.GetLogicalDescendants().OfType<ComboBox>().Distinct().Single(c => c.ItemsSource == vm.PeriodosConAnyoCompleto);
        periodo.SelectedItem = vm.PeriodosConAnyoCompleto.Single(p => p.Codigo == otro);
        vm.Calcular347Command.Execute(null);
        Assert.Empty(vm.Resultado347!.Clientes);
        vm.Generar347Command.Execute(null);

        var declaracion = Assert.Single(vm.Historial, d => d.Modelo == "347");
        Assert.Equal(otro, declaracion.Periodo);
        vm.DeclaracionSeleccionada = declaracion;
        vm.EliminarDeclaracionHistorialCommand.Execute(null);
        ventana.Close();
    }

    /// <summary>HAC-05: el 340 de otro periodo, calculado después de generar uno, lleva un número nuevo y no pisa el fichero anterior.</summary>
    [AvaloniaFact]
    public void Modelo340_de_otro_periodo_lleva_otro_numero()
    {
        EmpresaImpresos.Activar();
        var vm = new ModelosHaciendaViewModel { RutaExportacion = Path.GetTempPath(), Periodo340 = "01" };
        vm.Calcular340Command.Execute(null);
        vm.Generar340Command.Execute(null);
        vm.Periodo340 = "02";
        vm.Calcular340Command.Execute(null);
        vm.Generar340Command.Execute(null);

        var generadas = vm.Historial.Where(d => d.Modelo == "340").ToList();
        foreach (var declaracion in generadas)
        {
            vm.DeclaracionSeleccionada = declaracion;
            vm.EliminarDeclaracionHistorialCommand.Execute(null);
        }
        Assert.Equal(2, generadas.Count);
        Assert.NotEqual(generadas[0].NumeroDeclaracion, generadas[1].NumeroDeclaracion);
    }
}
