/*
 * Tests the fixed-asset repository and two of its view models against the PostgreSQL company that
 * EmpresaContabilidad.Activar makes the session's active company. Every test calls Activar first,
 * but the database is dropped and rebuilt only on the first call of a run, so rows written by one
 * test are still there for the next. That is why each test uses its own inventory or group codes.
 * The collection attribute stops these tests from running in parallel with others that share the
 * same session.
 */
using SolvaDor.Modules.Contabilidad.Models;
using SolvaDor.Modules.Contabilidad.Repositories;
using SolvaDor.Modules.Contabilidad.ViewModels;
using Xunit;

namespace SolvaDor.Tests.Contabilidad;

[Collection("EmpresaContabilidad")]
public sealed class InmovilizadoPruebas
{
    /// <summary>
    /// Builds an asset worth 1200 spread over 12 months from 1 January 2025. The amortisation tests
    /// rely on these numbers: 1200 / 12 gives 100 a month, so three months comes to 300.
    /// </summary>
    private static ActivoInmovilizado Activo(string cod) => new()
    {
        CodInventario = cod, Seccion = "0", Concepto = "Furgoneta " + cod, ImpCompra = 1200m,
        FechaCompra = new DateTime(2025, 1, 1), FechaInicio = new DateTime(2025, 1, 1), Meses = 12, CodGrupo = "ELEM",
        SubInmovilizado = "2180001", SubDotacion = "6810001", SubAmortizacion = "2818001", Ubicacion = "NAVE",
    };

    // CON-08: grupos de amortización, conceptos y ubicaciones se guardan y se leen.
    [Fact]
    public void LasTablasDelInmovilizadoSeGuardan()
    {
        // Activar must come before the repository is created and used, because it sets the company
        // whose connection the repository opens.
        EmpresaContabilidad.Activar();
        var repo = new AccessInmovilizadoRepository();
        // Each record is saved with esNuevo: true, which is the insert path, and then read back
        // through the matching Obtener* call.
        repo.GuardarGrupo(new GrupoAmortizacion { Grupo = "ELEM", Titulo = "Elementos de transporte", PorcentajeAmortizacion = 16, Meses = 72,
            SubCuentaAmortizacion = "2818001", SubCuentaDotacion = "6810001" }, esNuevo: true);
        repo.GuardarConceptoAmort(new ConceptoAmortizacion { Tipo = "N", Concepto = "AMO", TextoConcepto = "Amortización del periodo" }, esNuevo: true);
        repo.GuardarUbicacion(new UbicacionInmovilizado { Ubicacion = "NAVE", Direccion = "Polígono 1", Situacion = "Almacén" }, esNuevo: true);

        Assert.Contains(repo.ObtenerGrupos(), g => g.Grupo == "ELEM" && g.PorcentajeAmortizacion == 16 && g.SubCuentaDotacion == "6810001");
        Assert.Contains(repo.ObtenerConceptosAmort(), c => c.Tipo == "N" && c.TextoConcepto == "Amortización del periodo");
        Assert.Contains(repo.ObtenerUbicaciones(), u => u.Ubicacion == "NAVE");
    }

    // CON-07: un bien se da de alta, se paga (con su asiento) y se da de baja y se anula la baja.
    [Fact]
    public void UnBienSePagaYSeDaDeBaja()
    {
        EmpresaContabilidad.Activar();
        var repo = new AccessInmovilizadoRepository();
        repo.GuardarActivo(Activo("INV-P1"), esNuevo: true);
        var activo = repo.ObtenerActivos().Single(a => a.CodInventario == "INV-P1");

        // RegistrarPago returns the number of the entry it posted, so any value above zero shows
        // that an entry was written.
        int asiento = repo.RegistrarPago(activo, "5720001", new DateTime(2025, 2, 1), 1200m, "Proveedor de prueba");
        Assert.True(asiento > 0);
        Assert.True(repo.ObtenerActivos().Single(a => a.CodInventario == "INV-P1").TienePago);

        // The write-off and then its cancellation are each checked by reading the asset again
        // rather than using the earlier copy.
        repo.DarDeBajaActivo("INV-P1", new DateTime(2025, 6, 30), "Venta", 900m);
        Assert.True(repo.ObtenerActivos().Single(a => a.CodInventario == "INV-P1").EstaDeBaja);
        repo.AnularBajaActivo("INV-P1");
        Assert.False(repo.ObtenerActivos().Single(a => a.CodInventario == "INV-P1").EstaDeBaja);
    }

    // CON-09: la amortización del periodo se calcula, se aplica con su asiento y no se repite.
    [Fact]
    public void LaAmortizacionSeAplicaUnaSolaVez()
    {
        EmpresaContabilidad.Activar();
        var repo = new AccessInmovilizadoRepository();
        repo.GuardarActivo(Activo("INV-A1"), esNuevo: true);

        var fecha = new DateTime(2025, 3, 31);
        var calculo = repo.CalcularAmortizaciones(fecha, null, null).Where(c => c.Activo.CodInventario == "INV-A1").ToList();
        // With the asset from Activo, calculating up to 31 March covers January to March: 3 × 100
        // = 300.
        Assert.Equal(300m, Assert.Single(calculo).Dotacion);

        // The calculated tuples are passed straight back in, so the amounts applied are exactly
        // those computed.
        var resultado = repo.AplicarAmortizaciones(calculo.Select(c => (c.Activo, c.Dotacion, c.NuevaAmortizacionAcumulada)).ToList(), fecha, "0");
        Assert.Equal(1, resultado.CuantosAplicados);
        Assert.Equal(300m, repo.ObtenerActivos().Single(a => a.CodInventario == "INV-A1").ImpAmortizado);
        // Once the period is applied, recalculating at the same date no longer lists the asset, so
        // it cannot be amortised twice.
        Assert.DoesNotContain(repo.CalcularAmortizaciones(fecha, null, null), c => c.Activo.CodInventario == "INV-A1");

        // Deshacer la de esa fecha deja el bien como estaba.
        repo.DeshacerAmortizaciones(fecha);
        // Undoing by the same date finds the applied amortisation and brings the accumulated
        // amount back from 300 to 0.
        Assert.Equal(0m, repo.ObtenerActivos().Single(a => a.CodInventario == "INV-A1").ImpAmortizado);
    }

    // CON-09: lo calculado se aplica con la fecha del cálculo, aunque luego se cambie la fecha en pantalla.
    [Fact]
    public void LaAmortizacionSeAplicaConLaFechaDelCalculo()
    {
        EmpresaContabilidad.Activar();
        var repo = new AccessInmovilizadoRepository();
        repo.GuardarActivo(Activo("INV-A2"), esNuevo: true);

        var fecha = new DateTime(2025, 3, 31);
        // The view model's FechaHasta is the date the user sees on screen.
        var vm = new EjecutarAmortizacionesViewModel { FechaHasta = fecha };
        vm.CalcularCommand.Execute(null);
        Assert.Contains(vm.Resultado, r => r.CodInventario == "INV-A2" && r.DotacionPeriodo == 300m);
        // The date is moved to 30 June after calculating, which would cover six months. The stored
        // 300, three months' worth, shows that applying used the 31 March date of the calculation.
        vm.FechaHasta = new DateTime(2025, 6, 30);
        vm.AplicarCommand.Execute(null);
        Assert.Equal(300m, repo.ObtenerActivos().Single(a => a.CodInventario == "INV-A2").ImpAmortizado);

        // Deshacer la fecha del cálculo encuentra su asiento y deja el bien como estaba.
        repo.DeshacerAmortizaciones(fecha);
        Assert.Equal(0m, repo.ObtenerActivos().Single(a => a.CodInventario == "INV-A2").ImpAmortizado);
    }

    // Al pasar de un grupo a otro, los títulos de sus subcuentas son los del grupo elegido.
    [Fact]
    public void AlCambiarDeGrupoSalenLosTitulosDeSusSubcuentas()
    {
        EmpresaContabilidad.Activar();
        // ON CONFLICT DO NOTHING lets this insert run again in the same run, when the database
        // still holds these subaccounts.
        EmpresaContabilidad.Ejecutar("INSERT INTO \"SubCuentas08\" (\"CodCuenta\", \"Titulo\") VALUES ('2818091', 'Amort. uno'), ('6810091', 'Dotación uno'), " +
                                     "('2818092', 'Amort. dos'), ('6810092', 'Dotación dos') ON CONFLICT (\"CodCuenta\") DO NOTHING");
        var repo = new AccessInmovilizadoRepository();
        foreach (var (g, n) in new[] { ("GT1", "1"), ("GT2", "2") })
        {
            // Each group is deleted first so that saving it as new starts with no row under that
            // code.
            repo.EliminarGrupo(g);
            repo.GuardarGrupo(new GrupoAmortizacion { Grupo = g, Titulo = g, SubCuentaAmortizacion = "281809" + n, SubCuentaDotacion = "681009" + n }, esNuevo: true);
        }

        var vm = new GruposAmortizacionViewModel();
        // Registros is a non-public instance property, so it is read through reflection to pick
        // rows just as the grid would.
        var registros = (IEnumerable<GrupoAmortizacion>)typeof(GruposAmortizacionViewModel).GetProperty("Registros",
            System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!.GetValue(vm)!;
        // Selecting GT1 and then GT2 makes the titles change. The assertion checks that they
        // follow the last selection and do not keep the first group's titles.
        vm.RegistroSeleccionadoEnGrid = registros.Single(r => r.Grupo == "GT1");
        vm.RegistroSeleccionadoEnGrid = registros.Single(r => r.Grupo == "GT2");
        Assert.Equal(("Amort. dos", "Dotación dos"), (vm.TituloSubCuentaAmortizacion, vm.TituloSubCuentaDotacion));
    }
}
