/*
 * Tests against the PostgreSQL test company that EmpresaImpresos builds: the sales dashboard and
 * its list of years, report queries written with & concatenation and Nz, e-mail templates, sending
 * a document by e-mail, the tax-model repository, and the customer listing read from the database.
 * Each test first calls EmpresaImpresos.Activar so that company is the session's active one. Every
 * class joins the "EmpresaImpresos" collection, so none runs in parallel with another that shares
 * the session. Tests that add rows or files remove them afterwards, so later tests still see only
 * the seeded data.
 */
using Avalonia.Headless.XUnit;
using SolvaDor.Modules.Correo.ViewModels;
using SolvaDor.Modules.Dashboard.Models;
using SolvaDor.Modules.Dashboard.Views;
using SolvaDor.Tests.Comun;
using Xunit;

namespace SolvaDor.Tests.Impresos;

/// <summary>IMP-05 y COR-03 sobre la empresa de pruebas.</summary>
[Collection("EmpresaImpresos")]
public class EmpresaPruebas
{
    [AvaloniaFact]
    public void Dashboard_de_ventas_con_las_facturas_del_anio()
    {
        EmpresaImpresos.Activar();

        var ventana = new DashboardWindow(DashboardDepartamento.Ventas);

        Assert.NotNull(ventana.Datos);
        // The seed has two sales invoices dated now() and a third dated one year back, so a count
        // of "2" shows the KPI takes only the current year's invoices.
        Assert.Equal("2", ventana.Datos!.Kpis.Single(k => k.Etiqueta == "Nº facturas").Valor);
        Assert.Contains(ventana.Datos.Rankings.SelectMany(r => r.Items), i => i.Nombre == "Ferretería Ruiz");
    }

    /// <summary>IMP-05: el año del dashboard se elige entre los que tienen facturas, también los pasados.</summary>
    [Fact]
    public void Los_anios_del_dashboard_son_los_de_las_facturas()
    {
        EmpresaImpresos.Activar();
        // Only a few columns are filled and the rest stay null. The row is a purchase invoice, so
        // the year list must be built from purchase invoices as well as sales.
        EmpresaDePrueba.Ejecutar("INSERT INTO \"ComFacturas\" (\"NumFactura\", \"Seccion\", \"FechaFactura\", \"CodProveedor\", \"Total\") VALUES ('F-DASH', 'A', '2019-05-10', '4000000001', 100)");
        try
        {
            var anios = new SolvaDor.Modules.Dashboard.Repositories.AccessDashboardRepository().ObtenerAniosDisponibles();

            Assert.Contains(2019, anios);
            // The seeded invoices dated now() make the current year present, and the test expects
            // it in first place.
            Assert.Equal(DateTime.Today.Year, anios[0]);
        }
        finally
        {
            // Runs in finally so the 2019 row never stays in the shared database to change other
            // tests' year lists or counts.
            EmpresaDePrueba.Ejecutar("DELETE FROM \"ComFacturas\" WHERE \"NumFactura\" = 'F-DASH'");
        }
    }

    /// <summary>IMP-01: la consulta de un impreso que compara un campo con una concatenación con &amp;, o que lleva
    /// Nz de un solo argumento (y otro Nz detrás), se ejecuta en PostgreSQL.</summary>
    [Theory]
    [InlineData("SELECT NumFactura FROM VenFacturas WHERE NumSerieFactura = Seccion & '-' & NumFactura ORDER BY NumFactura")]
    [InlineData("SELECT NumFactura FROM VenFacturas WHERE Nz(Total) <> '' AND Nz(NumSerieFactura, '') <> '' ORDER BY NumFactura")]
    public void Consulta_de_impreso_traducida_se_ejecuta_en_PostgreSQL(string consulta)
    {
        EmpresaImpresos.Activar();
        // The connection is opened before PrepararSqlDeImpreso, which receives it; the prepared
        // text then goes through AdaptarSqlDeImpreso, in the same order of steps as a real report.
        using var cn = SolvaDor.Shared.Services.AppSession.CrearConexionEmpresa();
        cn.Open();
        string sql = SolvaDor.Shared.Data.DbEngineHelper.PrepararSqlDeImpreso(consulta, cn, out _);
        using var cmd = cn.CreateCommand();
        cmd.CommandText = SolvaDor.Shared.Data.DbEngineHelper.AdaptarSqlDeImpreso(sql);
        var numeros = new List<string>();
        using (var rd = cmd.ExecuteReader())
            while (rd.Read()) numeros.Add(rd.GetString(0));

        // All three seeded invoices must pass either filter: for invoice 1, Seccion 'A' & '-' &
        // NumFactura '1' gives 'A-1', which equals its NumSerieFactura, and every row has a
        // non-null Total and a non-empty series.
        Assert.Equal(new[] { "1", "2", "3" }, numeros);
    }

    [Fact]
    public void Plantilla_de_correo_se_guarda_y_sin_nombre_no()
    {
        EmpresaImpresos.Activar();
        var vm = new PlantillasCorreoEditorViewModel();

        // With a message but no name, saving only sets the status text, shown by the next
        // assertion.
        vm.Mensaje = "<b>Hola</b>";
        vm.GuardarCommand.Execute(null);
        Assert.Equal("Escribe un nombre para la plantilla antes de guardar.", vm.Estado);

        vm.Nombre = "Envío de factura";
        vm.PorDefecto = true;
        vm.GuardarCommand.Execute(null);
        Assert.Equal("Envío de factura", vm.PlantillaSeleccionada?.Nombre);
        // A new view model loads the templates again, so the match proves the template and its
        // default flag were stored, not only kept in memory.
        Assert.Contains(new PlantillasCorreoEditorViewModel().Plantillas, p => p.Nombre == "Envío de factura" && p.PorDefecto);

        vm.EliminarCommand.Execute(null);
        // Deleting through the command and reloading in a fresh instance also leaves the shared
        // database without the template.
        Assert.DoesNotContain(new PlantillasCorreoEditorViewModel().Plantillas, p => p.Nombre == "Envío de factura");
    }
}

/// <summary>IMP-04 / COR-01: la ventana de correo con el PDF del documento, la dirección del cliente y la cuenta resuelta.</summary>
[Collection("EmpresaImpresos")]
public class EnviarCorreoPruebas
{
    [AvaloniaFact]
    public async Task El_documento_sale_por_correo_con_la_direccion_del_cliente()
    {
        EmpresaImpresos.Activar();
        // The GUID makes the subject unique, so the mailbox lookup finds this message and not one
        // left by an earlier run.
        string asunto = "Albarán " + Guid.NewGuid().ToString("N");
        string pdf = Path.Combine(Path.GetTempPath(), "albaran_" + Guid.NewGuid().ToString("N") + ".pdf");
        await File.WriteAllTextAsync(pdf, "%PDF-1.4\n%%EOF\n");
        try
        {
            var vm = new SolvaDor.Modules.Correo.ViewModels.EnviarCorreoViewModel(new SolvaDor.Modules.Correo.Models.EnviarCorreoContexto
            {
                CodCliente = "4300000001", RutaAdjuntoInicial = pdf, AsuntoInicial = asunto
            });
            // The single recipient is the eMail column of customer 4300000001 in the seeded
            // Clientes table.
            Assert.Equal("compras@ferreteria.example", Assert.Single(vm.Destinatarios).Email);
            // Sin cuenta propia del usuario de la sesión, la de la empresa (Configuracion); las dos van al servidor de smtp.sh.
            Assert.StartsWith("Enviando como ", vm.CuentaOrigenMostrada);

            await vm.EnviarCommand.ExecuteAsync(null);

            Assert.Equal("Enviado correctamente.", vm.Mensaje);
            // The message is looked up by its unique subject in the test SMTP server's mailbox.
            Assert.NotNull(CorreoPruebas.LeerDelBuzon(asunto));
        }
        finally
        {
            File.Delete(pdf);
        }
    }
}

/// <summary>HAC-05: la configuración de los modelos y el historial de declaraciones, en las tablas que crea el repositorio.</summary>
[Collection("EmpresaImpresos")]
public class ModelosHaciendaRepositorioPruebas
{
    [Fact]
    public void Configuracion_e_historial_de_declaraciones()
    {
        EmpresaImpresos.Activar();
        var repositorio = new SolvaDor.Modules.Impresos.ModelosHacienda.Repositories.AccessModelosHaciendaRepository();

        repositorio.GuardarConfiguracion(new SolvaDor.Modules.Impresos.ModelosHacienda.Models.ModelosHaciendaConfiguracion { PersonaContacto = "Ana", RutaExportacion = "/tmp" });
        repositorio.GuardarConfiguracion(new SolvaDor.Modules.Impresos.ModelosHacienda.Models.ModelosHaciendaConfiguracion { PersonaContacto = "Luis", RutaExportacion = "/tmp" });
        // Two saves in a row; loading must return the second one's contact person.
        Assert.Equal("Luis", repositorio.CargarConfiguracion().PersonaContacto);

        repositorio.GuardarDeclaracion(new SolvaDor.Modules.Impresos.ModelosHacienda.Models.DeclaracionGenerada
        {
            Modelo = "349", Ejercicio = "2026", Periodo = "1T", NumeroDeclaracion = "3492026000001", FechaGeneracion = DateTime.Now, NumRegistros = 2, ImporteTotal = 1500m
        });
        // Assert.Single needs exactly one 349 declaration, so a leftover from an earlier run would
        // fail here; the deletion below keeps the table empty for the next run.
        var declaracion = Assert.Single(repositorio.ObtenerHistorial("349"));
        Assert.Equal(1500m, declaracion.ImporteTotal);

        repositorio.EliminarDeclaracion(declaracion.Id);
        Assert.Empty(repositorio.ObtenerHistorial("349"));
    }
}

/// <summary>IMP-01 contra la base: el listado de clientes con el proveedor de datos del programa y el filtro de su configuración.</summary>
[Collection("EmpresaImpresos")]
public class ListadoEnLaBasePruebas
{
    [AvaloniaFact]
    public void Listado_de_clientes_lee_la_base_y_aplica_el_filtro()
    {
        EmpresaImpresos.Activar();
        string ruta = Path.Combine(AppContext.BaseDirectory, "Listados", "ListadoClientes.txt");
        var definicion = new SolvaDor.Modules.Impresos.Parser.LegacyImpresoParser().ParseFile(ruta);
        var config = new SolvaDor.Modules.Impresos.Views.ConfiguracionListadoWindow(definicion, ruta);
        var motor = new SolvaDor.Modules.Impresos.Engine.LegacyImpresoExecutionService(new SolvaDor.Modules.Impresos.Data.AccessImpresoDataProvider());
        // Collects the text of every command on every page for one set of parameters; the
        // null-forgiving operator only adapts the dictionary's type for ExecutePages.
        List<string> Textos(IReadOnlyDictionary<string, object?> parametros) => motor.ExecutePages(definicion, parametros!)
            .SelectMany(p => p.Commands).Select(c => c.Text).ToList();

        Assert.Contains("Ferretería Ruiz", Textos(config.BuildParameters()));

        // A copy of the window's parameters plus one filter on CLIENTES with only a FromValue.
        // Customer 4300000001 sorts below 4300000002, so only Panadería Sol may remain.
        var filtrado = new Dictionary<string, object?>(config.BuildParameters())
        {
            ["__ListadoFiltros"] = new List<SolvaDor.Modules.Impresos.Models.ListadoFiltroAplicado>
            {
                new() { GroupName = "CLIENTES", Field = "CodCliente", FromValue = "4300000002" }
            }
        };
        var textos = Textos(filtrado);
        Assert.Contains("Panadería Sol", textos);
        Assert.DoesNotContain("Ferretería Ruiz", textos);
    }
}
