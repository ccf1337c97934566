using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using SolvaDor.Modules.Tablas.Configuracion.Views;
using SolvaDor.Modules.Tablas.Generic.Services;
using SolvaDor.Modules.Tablas.Generic.ViewModels;
using SolvaDor.Modules.Tablas.Generic.Views;
using SolvaDor.Modules.Tablas.Secciones.Models;
using SolvaDor.Modules.Tablas.Secciones.Views;
using SolvaDor.Modules.Tablas.ValoresPorDefecto.Views;
using SolvaDor.Shared.Services;
using Xunit;

namespace SolvaDor.Tests.Tablas;

/// <summary>Las ventanas de Tablas se abren sobre la empresa de pruebas y cargan sus datos.</summary>
[Collection("EmpresaTablas")]
public class VentanasTablasPruebas : PruebaEnEmpresaTablas
{

    [AvaloniaFact]
    public async Task LasVentanasDeTablasSeAbren()
    {
        // ON CONFLICT DO NOTHING lets reruns reuse the row; section '9' is the one the detail
        // window below opens.
        EmpresaTablas.Ejecutar("INSERT INTO \"Secciones\" (\"Seccion\", \"NombreSeccion\") VALUES ('9', 'Ventanas') ON CONFLICT DO NOTHING");

        // The identity translator leaves keys as they are.
        var vm = new GenericTableViewModel(GenericTablesRegistry.Get("Países"),
            new GenericTableRepository(() => AppSession.CrearConexionEmpresa()), k => k);
        var ventanas = new List<Window>
        {
            new GenericTableWindow(vm, k => k),
            new SeccionesWindow(),
            new DocumentoSeccionDetalleWindow(new DocumentoSeccion { Seccion = "9", TipoDoc = 5 }, ["PDF"], esNuevo: true),
            new MigrarCodigosPaisWindow(),
            new RevisionNifWindow(),
            new ValoresPorDefectoWindow(),
        };
        foreach (var v in ventanas) v.Show();
        // Las ventanas cargan al abrirse, en segundo plano.
        for (int i = 0; i < 20; i++) { Dispatcher.UIThread.RunJobs(); await Task.Delay(50); }

        Assert.All(ventanas, v => Assert.True(v.IsVisible));
        // A Pais column shows the Países definition reached the view model.
        Assert.Contains(vm.Columns, c => c.FieldName == "Pais");
        foreach (var v in ventanas) v.Close();
    }
}
