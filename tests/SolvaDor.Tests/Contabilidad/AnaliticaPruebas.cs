/*
 * Exercises the cost-accounting (analytic) repository on a shared test company. Each fact
 * activates that company through Empresa(), makes sure the cost centres it needs exist with
 * Centro(), posts journal entries through AccessAsientoRepository and then checks what the
 * analytic side reads back. The database is shared and is not emptied between facts. So facts use
 * their own entry numbers and dates and assert with Contains or Single on their own rows rather
 * than on whole-table counts. Many facts first switch the analytics on with
 * GuardarElInterruptor(true), and the lock test resets its period lock in a finally block so later
 * facts can still post.
 */
using SolvaDor.Modules.Contabilidad.Models;
using SolvaDor.Modules.Contabilidad.Repositories;
using SolvaDor.Shared.Contabilidad;
using Xunit;

namespace SolvaDor.Tests.Contabilidad;

/// <summary>
/// xUnit does not run classes of the same collection in parallel, so these facts and
/// AsientosPruebas, which uses the same collection name, never work on the company at the same
/// time.
/// </summary>
[Collection("EmpresaContabilidad")]
public sealed class AnaliticaPruebas
{
    /// <summary>
    /// Every fact goes through this helper. It activates the company with the analytic database
    /// before creating the repository, so the repository works on that company.
    /// </summary>
    private static AccessAnaliticaRepository Empresa()
    {
        EmpresaContabilidad.Activar(EmpresaContabilidad.BaseDatosAnalitica);
        return new AccessAnaliticaRepository();
    }

    /// <summary>
    /// Creates a cost centre only when its code is missing, so several facts can share codes such
    /// as "CA" in the same run and in later runs. An existing centre is left as it is, including
    /// its type.
    /// </summary>
    private static void Centro(AccessAnaliticaRepository repo, string cod, TipoDeCentro tipo)
    {
        if (repo.ObtenerCentros().Any(c => c.CodCentro == cod)) return;
        // Every centre hangs from axis "1", which CentrosYEjesSeCrean shows is the main axis that
        // BorrarEje refuses to delete.
        repo.GuardarCentro(new CentroDeCoste { CodCentro = cod, Nombre = "Centro " + cod, Tipo = tipo, CodEje = "1", Activo = true }, true);
    }

    // ANA-01: la analítica se enciende y el interruptor dice que alguien la ha tocado.
    [Fact]
    public void LaAnaliticaSeEnciende()
    {
        var repo = Empresa();
        repo.GuardarElInterruptor(true);
        Assert.Equal(ComoEstaLaAnalitica.Encendida, repo.EstadoDeLaAnalitica());
        var (estado, _, _, laHaTocado) = repo.LoDelInterruptor();
        Assert.Equal(ComoEstaLaAnalitica.Encendida, estado);
        Assert.True(laHaTocado);
    }

    // ANA-03: los centros y los ejes se crean; el eje principal no se borra.
    [Fact]
    public void CentrosYEjesSeCrean()
    {
        var repo = Empresa();
        Centro(repo, "TALLER", TipoDeCentro.Principal);
        Assert.Contains(repo.ObtenerCentros(), c => c.CodCentro == "TALLER" && c.Tipo == TipoDeCentro.Principal);

        // A null code asks GuardarEje for a new axis, and the returned code is what the next line
        // looks for.
        var cod = repo.GuardarEje(null, "Proyecto");
        Assert.Contains(repo.ObtenerEjes(), e => e.CodEje == cod && e.Nombre == "Proyecto");
        // The main axis "1" must stay, because every centre created by Centro() uses it. The exact
        // message is part of what is checked.
        var ex = Assert.Throws<InvalidOperationException>(() => repo.BorrarEje("1"));
        Assert.Equal("El eje principal no se puede borrar.", ex.Message);
    }

    // ANA-03: «Traer los centros de los apuntes de antes» pasa el centro de la columna vieja una sola vez; otra pasada no lo repite.
    [Fact]
    public void TraerLosCentrosDeAntesNoLosRepite()
    {
        var repo = Empresa();
        repo.GuardarElInterruptor(true);
        Centro(repo, "CVIEJO", TipoDeCentro.Principal);
        var fecha = new DateTime(2021, 5, 5);
        // The entry is posted without a centre, so its analytic data can only come from the old
        // column set below.
        new AccessAsientoRepository().GuardarAsiento(new AsientoCabecera { FechaAsiento = fecha, Asiento = 2105, Seccion = "0", Tipo = "" },
        [
            new ApunteLinea { CodCuenta = "6290001", Descripcion = "Gasto de antes", CantidadD = 10m },
            new ApunteLinea { CodCuenta = "5720001", Descripcion = "Banco", CantidadH = 10m },
        ], esNuevo: true);
        // Raw SQL writes the centre straight into the old "CentroCoste" column, bypassing the
        // repository, so there is something for the migration to carry over.
        EmpresaContabilidad.Ejecutar("UPDATE \"Apuntes\" SET \"CentroCoste\" = 'CVIEJO' WHERE \"Asiento\" = 2105 AND \"CodCuenta\" = '6290001'");

        // The result is compared with >= 1 because rows left in the old column by earlier facts
        // may be migrated in the same pass. The second call must find nothing left and return 0.
        Assert.True(repo.MigrarLaColumnaVieja() >= 1);
        Assert.Equal(0, repo.MigrarLaColumnaVieja());
        // Single proves the imputation exists exactly once after the two passes.
        Assert.Single(repo.ImputacionesDelPeriodo(fecha, fecha, "1"), i => i.Asiento == 2105 && i.CodCentro == "CVIEJO");
    }

    // ANA-07: un reparto periódico lleva lo del centro común a los principales, a peso de lo que tienen.
    [Fact]
    public void ElRepartoLlevaElComunALosPrincipales()
    {
        var repo = Empresa();
        repo.GuardarElInterruptor(true);
        Centro(repo, "COMUN", TipoDeCentro.Comun);
        Centro(repo, "CA", TipoDeCentro.Principal);
        Centro(repo, "CB", TipoDeCentro.Principal);
        var asientos = new AccessAsientoRepository();
        var fecha = new DateTime(2025, 7, 15);
        // All three expense lines go to centres: CA 300, CB 100 and the common centre COMUN 100,
        // which is the amount to be shared out. The bank line balances the 500 total.
        asientos.GuardarAsiento(new AsientoCabecera { FechaAsiento = fecha, Asiento = 701, Seccion = "0", Tipo = "" },
        [
            new ApunteLinea { CodCuenta = "6290001", Descripcion = "A", CantidadD = 300m, CentroCoste = "CA" },
            new ApunteLinea { CodCuenta = "6290001", Descripcion = "B", CantidadD = 100m, CentroCoste = "CB" },
            new ApunteLinea { CodCuenta = "6290001", Descripcion = "Común", CantidadD = 100m, CentroCoste = "COMUN" },
            new ApunteLinea { CodCuenta = "5720001", Descripcion = "Banco", CantidadH = 500m },
        ], esNuevo: true);
        // The periodic distribution takes everything in COMUN and splits it among the principal
        // centres in proportion to what each already holds on axis "1".
        repo.GuardarReparto(new RepartoPeriodico { Nombre = "Gastos comunes", CodEje = "1", Orden = 1, CodCentroOrigen = "COMUN",
            Como = ComoRepartePeriodico.APesoDeLoQueTienen, Frecuencia = FrecuenciaDelReparto.Mensual, Activo = true }, true);

        var desde = new DateTime(2025, 7, 1);
        var hasta = new DateTime(2025, 7, 31);
        // The simulation computes the split without writing anything. Only items marked SeHace
        // contribute their pieces.
        var (hecho, _, _, _) = repo.SimularElReparto(desde, hasta, "1");
        var trozos = hecho.Where(h => h.SeHace).SelectMany(h => h.Trozos).ToList();
        // Worked numbers: CA holds 300 and CB holds 100 out of 400, so CA gets 100 × 300/400 = 75
        // and CB gets 100 × 100/400 = 25.
        Assert.Equal(75m, trozos.Single(t => t.CodCentroDestino == "CA").Importe);
        Assert.Equal(25m, trozos.Single(t => t.CodCentroDestino == "CB").Importe);

        // Running it for real records a distribution pass and returns its id, the number of lines
        // written and the amount moved, which is the 100 taken from COMUN.
        var (pasada, lineas, importe) = repo.EjecutarElReparto(desde, hasta, "1", rehacerSiYaEsta: false);
        Assert.True(pasada > 0);
        Assert.Equal(100m, importe);

        // Deshacer la pasada quita lo que puso.
        var (quitadas, _) = repo.DeshacerElReparto(pasada);
        // Undoing must remove exactly as many lines as the run wrote, and the pass must disappear
        // from the list of completed distributions.
        Assert.Equal(lineas, quitadas);
        Assert.DoesNotContain(repo.RepartosHechos(), h => h.IdReparto == pasada);
    }

    // ANA-05: una plantilla que no suma el 100 % no se guarda; una de 60/40 sí.
    [Fact]
    public void LaPlantillaTieneQueSumarCien()
    {
        var repo = Empresa();
        Centro(repo, "CA", TipoDeCentro.Principal);
        Centro(repo, "CB", TipoDeCentro.Principal);
        var plantilla = new PlantillaDeReparto { CodPlantilla = "P6040", Nombre = "Seis-cuatro", CodEje = "1", Como = ComoSeReparte.PorPorcentaje };
        // 60 + 30 = 90, so the template is rejected. The same header with 60 + 40 = 100 is then
        // accepted and gets an id above 0.
        Assert.Throws<InvalidOperationException>(() => repo.GuardarPlantilla(plantilla,
            [new LineaDePlantilla { CodCentro = "CA", Porcentaje = 60m }, new LineaDePlantilla { CodCentro = "CB", Porcentaje = 30m }], esNuevo: true));
        var id = repo.GuardarPlantilla(plantilla,
            [new LineaDePlantilla { CodCentro = "CA", Porcentaje = 60m }, new LineaDePlantilla { CodCentro = "CB", Porcentaje = 40m }], esNuevo: true);
        Assert.True(id > 0);
        Assert.Contains(repo.ObtenerPlantillas(), p => p.IdPlantilla == id && p.CodPlantilla == "P6040");
    }

    // ANA-06: una regla por cuenta se guarda y la prueba en seco cuenta los apuntes que encajan.
    [Fact]
    public void LaReglaSePruebaEnSeco()
    {
        var repo = Empresa();
        repo.GuardarElInterruptor(true);
        Centro(repo, "CA", TipoDeCentro.Principal);
        new AccessAsientoRepository().GuardarAsiento(new AsientoCabecera { FechaAsiento = new DateTime(2025, 8, 10), Asiento = 801, Seccion = "0", Tipo = "" },
        [
            new ApunteLinea { CodCuenta = "6230001", Descripcion = "Asesoría", CantidadD = 50m },
            new ApunteLinea { CodCuenta = "5720001", Descripcion = "Banco", CantidadH = 50m },
        ], esNuevo: true);
        // The rule looks at the account with value "623". It is expected to match the posted
        // expense account 6230001, so the dry run over August counts that one line of 50.
        var regla = new ReglaDeImputacion { Orden = 10, Nombre = "Asesoría al taller", Que = QueMiraLaRegla.Cuenta, Valor = "623", CodEje = "1", CodCentro = "CA" };
        Assert.True(repo.GuardarRegla(regla, true) > 0);
        var (apuntes, importe, _) = repo.ProbarLaRegla(regla, new DateTime(2025, 8, 1), new DateTime(2025, 8, 31), "1");
        Assert.Equal(1, apuntes);
        Assert.Equal(50m, importe);
    }

    // ANA-08 y ANA-09: el presupuesto de un centro se reparte en sus doce meses y las unidades se guardan por mes.
    [Fact]
    public void PresupuestoYUnidadesPorMes()
    {
        var repo = Empresa();
        Centro(repo, "CA", TipoDeCentro.Principal);
        // ReglasPresupuestos.ElAnualEnDoceMeses spreads the annual 1200 over the twelve months, so
        // exactly twelve lines are expected for centre CA.
        repo.GuardarPresupuesto(2025, 0, "1", "CA", "6290001", 1200m, ReglasPresupuestos.ElAnualEnDoceMeses(1200m), ComoVienenLosDoce.TodoGasto);
        var lineas = repo.PresupuestoDelEjercicio(2025, 0, "1").Where(l => l.CodCentro == "CA").ToList();
        Assert.Equal(12, lineas.Count);
        // The absolute value is used so the check holds whatever sign the expense months are
        // stored with. The months add up to 1200 either way.
        Assert.Equal(1200m, Math.Abs(lineas.Sum(l => l.Importe)));

        // Twelve monthly quantities are passed, with null for months that have none. Only
        // January's 160 is checked.
        repo.GuardarUnidades(2025, "1", "CA", "horas", [160m, 150m, null, null, null, null, null, null, null, null, null, null]);
        var unidades = repo.UnidadesDelEjercicio(2025, "1").Where(u => u.CodCentro == "CA").ToList();
        Assert.Equal(160m, unidades.Single(u => u.Mes == 1).Cantidad);
    }

    // ANA-08: el presupuesto que se trae de golpe cuenta como nuevas las líneas que no estaban (SeCrea), no como cambiadas.
    [Fact]
    public void ElPresupuestoTraidoCuentaLasNuevas()
    {
        var repo = Empresa();
        Centro(repo, "CA", TipoDeCentro.Principal);
        // One centre and account with twelve months of -10 is sent in one call. It must count as
        // one created line and zero updated lines.
        var hecho = repo.GrabarPresupuestos(2031, 1, "1", [new LoQueSeQuiereGrabar { CodCentro = "CA", Cuenta = "6290001", Meses = Enumerable.Repeat(-10m, 12).ToList() }]);
        Assert.Equal((1, 0), (hecho.Creados, hecho.Actualizados));
    }

    // ANA-02: un apunte de una cuenta con analítica y sin centro sale entre los pendientes del periodo.
    [Fact]
    public void ElApunteSinCentroQuedaPendiente()
    {
        var repo = Empresa();
        repo.GuardarElInterruptor(true);
        // Account 6260001 gets no centre, so the line is expected among the period's pending
        // entries once analytics is on.
        new AccessAsientoRepository().GuardarAsiento(new AsientoCabecera { FechaAsiento = new DateTime(2025, 9, 3), Asiento = 901, Seccion = "0", Tipo = "" },
        [
            new ApunteLinea { CodCuenta = "6260001", Descripcion = "Comisión", CantidadD = 12m },
            new ApunteLinea { CodCuenta = "5720001", Descripcion = "Banco", CantidadH = 12m },
        ], esNuevo: true);
        var pendientes = repo.LosPendientesDelPeriodo(new DateTime(2025, 9, 1), new DateTime(2025, 9, 30));
        Assert.Contains(pendientes, a => a.Asiento == 901 && a.CodCuenta == "6260001");
    }

    // ANA-02: la fecha analítica se pone en bloque (Apuntes.FechaAnalitica) y el apunte pasa al mes nuevo.
    [Fact]
    public void LaFechaAnaliticaSePoneEnBloque()
    {
        var repo = Empresa();
        repo.GuardarElInterruptor(true);
        Centro(repo, "CA", TipoDeCentro.Principal);
        new AccessAsientoRepository().GuardarAsiento(new AsientoCabecera { FechaAsiento = new DateTime(2022, 11, 20), Asiento = 2201, Seccion = "0", Tipo = "" },
        [
            new ApunteLinea { CodCuenta = "6290001", Descripcion = "Factura de diciembre", CantidadD = 40m, CentroCoste = "CA" },
            new ApunteLinea { CodCuenta = "5720001", Descripcion = "Banco", CantidadH = 40m },
        ], esNuevo: true);

        // Every line of centre CA and account 6290001 dated in November 2022 gets analytic date 1
        // December 2022. One line, the one just posted, is expected to change.
        var cambiados = repo.PonerLaFechaAnaliticaEnMasa("1", "CA", "6290001", new DateTime(2022, 11, 1), new DateTime(2022, 11, 30), new DateTime(2022, 12, 1));
        Assert.Equal(1, cambiados);
        // The new date is stored on the entry line itself (FechaAnalitica) and not on its posting
        // date, which stays 20 November.
        Assert.Equal(new DateTime(2022, 12, 1), new AccessAsientoRepository().ObtenerApuntes(new DateTime(2022, 11, 20), 2201, "0").Single(a => a.CodCuenta == "6290001").FechaAnalitica);
        // The imputation now falls in December's period, so analytic periods follow the analytic
        // date rather than the entry date.
        Assert.Contains(repo.ImputacionesDelPeriodo(new DateTime(2022, 12, 1), new DateTime(2022, 12, 31), "1"), i => i.Asiento == 2201 && i.CodCentro == "CA");
    }

    // ANA-04 y ANA-10: lo imputado a un centro sale en el resultado por centro y en su tarjeta del panel, contra el año anterior.
    [Fact]
    public void ElResultadoPorCentroYSuTarjeta()
    {
        var repo = Empresa();
        repo.GuardarElInterruptor(true);
        Centro(repo, "CD", TipoDeCentro.Principal);
        var asientos = new AccessAsientoRepository();
        // The same revenue account gets 100 in October 2024 and 150 in October 2025, both to
        // centre CD, so the card can compare one year with the other.
        foreach (var (fecha, numero, importe) in new[] { (new DateTime(2024, 10, 5), 1001, 100m), (new DateTime(2025, 10, 5), 1002, 150m) })
            asientos.GuardarAsiento(new AsientoCabecera { FechaAsiento = fecha, Asiento = numero, Seccion = "0", Tipo = "" },
            [
                new ApunteLinea { CodCuenta = "7050001", Descripcion = "Servicio", CantidadH = importe, CentroCoste = "CD" },
                new ApunteLinea { CodCuenta = "4300001", Descripcion = "Cliente", CantidadD = importe },
            ], esNuevo: true);

        var desde = new DateTime(2025, 10, 1);
        var hasta = new DateTime(2025, 10, 31);
        var ahora = repo.ImputacionesDelPeriodo(desde, hasta, "1");
        // Revenue is posted on the credit side, and the result per centre reports the October 2025
        // 150 as income.
        var linea = ReglasInformesDeAnalitica.ResultadoPorCentro(ahora, repo.ObtenerCentros()).Single(l => l.CodCentro == "CD");
        Assert.Equal(150m, linea.Ingresos);

        // The previous-year period is the same month shifted back one year, so it picks up only
        // the 100 from October 2024.
        var antes = repo.ImputacionesDelPeriodo(desde.AddYears(-1), hasta.AddYears(-1), "1");
        var tarjeta = ReglasPanelResumen.LasTarjetas(ahora, antes, repo.ObtenerCentros(), desde, hasta).Single(t => t.CodCentro == "CD");
        Assert.Equal(150m, tarjeta.Resultado);
        Assert.Equal(100m, tarjeta.AnoAnterior);
        // Worked numbers: this year's result is 150 against 100 last year. The card compares them
        // as a percentage.
        Assert.Equal(ComoVaContraElAnterior.Porcentaje, tarjeta.ComoVa);
    }

    // CON-03 / ANA-01: en un mes bloqueado no se guarda un asiento con analítica; se dice por qué.
    [Fact]
    public void UnMesBloqueadoNoSeToca()
    {
        var repo = Empresa();
        repo.GuardarElInterruptor(true);
        Centro(repo, "CA", TipoDeCentro.Principal);
        // The company is locked up to 1 February 2024. The entry below, dated 10 February 2024,
        // must still be refused, with a message containing "bloqueada".
        repo.BloquearHasta(new DateTime(2024, 2, 1));
        // The finally block clears the lock with null even when an assertion fails. Otherwise the
        // shared company would stay locked for every later fact that posts in that period.
        try
        {
            var ex = Assert.Throws<InvalidOperationException>(() => new AccessAsientoRepository().GuardarAsiento(
                new AsientoCabecera { FechaAsiento = new DateTime(2024, 2, 10), Asiento = 1201, Seccion = "0", Tipo = "" },
                [
                    new ApunteLinea { CodCuenta = "6290001", Descripcion = "Luz", CantidadD = 30m, CentroCoste = "CA" },
                    new ApunteLinea { CodCuenta = "5720001", Descripcion = "Banco", CantidadH = 30m },
                ], esNuevo: true));
            Assert.Contains("bloqueada", ex.Message);
        }
        finally { repo.BloquearHasta(null); }
    }
}
