using SolvaDor.Modules.Contabilidad.Engine;
using SolvaDor.Shared.Contabilidad;
using Xunit;

namespace SolvaDor.Tests.Contabilidad;

/// <summary>Las reglas puras de la contabilidad y la analítica, sin base de datos.</summary>
public sealed class ReglasContabilidadPruebas
{
    // CON-01: la regularización lleva ingresos y gastos a la 129, y el cierre y la apertura cuadran.
    [Fact]
    public void LaRegularizacionLlevaElResultadoALa129YElCierreCuadra()
    {
        var saldos = new[]
        {
            new SaldoDeCuenta("7000001", -1000m, true),
            new SaldoDeCuenta("6000001", 400m, true),
            new SaldoDeCuenta("5720001", 600m, false),
        };
        var regularizacion = CierreDeEjercicio.Regularizacion(saldos, "1290000");
        Assert.True(CierreDeEjercicio.Cuadra(regularizacion));
        var a129 = regularizacion.Single(l => l.CodCuenta == "1290000");
        Assert.Equal(600m, a129.Haber - a129.Debe);

        var tras = CierreDeEjercicio.SaldosTrasRegularizar(saldos, "1290000");
        var cierre = CierreDeEjercicio.Cierre(tras);
        var apertura = CierreDeEjercicio.Apertura(tras);
        Assert.True(CierreDeEjercicio.Cuadra(cierre));
        Assert.Equal(CierreDeEjercicio.Totales(cierre).Debe, CierreDeEjercicio.Totales(apertura).Haber);
    }

    // CON-11: una cuenta de la ficha que no es del grupo 6 ni del 7 se salta y se usa la de la configuración.
    [Fact]
    public void LaCuentaDeLaFacturaSeSaltaLaQueNoSirve()
    {
        var cual = ReglasCuentasDeLaFactura.DeLaFactura("4300001", "7000001", "7050000", "7000000000", "4300001");
        Assert.Equal("7000001", cual.Cuenta);
        Assert.True(cual.SeHaSaltadoAlguna);
        Assert.Equal(LoQueLePasaALaCuenta.NoEsDelGrupo6Ni7, cual.PorQueSeDescarto);

        var ninguna = ReglasCuentasDeLaFactura.DeLaFactura("", "", "", "", "4300001");
        Assert.False(ninguna.SePuedeContabilizar);
        Assert.NotEmpty(ReglasCuentasDeLaFactura.ElAvisoDeLaCuenta(ninguna.PorQueSeDescarto, ninguna.Descartada, false));
    }

    // ANA-03: el eje principal siempre está y no se borra; un eje con centros tampoco.
    [Fact]
    public void ElEjePrincipalSiempreEstaYNoSeBorra()
    {
        var ejes = ReglasEjesAnaliticos.LosQueHay([new EjeAnalitico { CodEje = "2", Nombre = "Proyecto", Orden = 1 }]);
        Assert.Equal(["1", "2"], ejes.Select(e => e.CodEje));
        Assert.False(ReglasEjesAnaliticos.SePuedeBorrar("", null).SePuede);
        Assert.False(ReglasEjesAnaliticos.SePuedeBorrar("2", new LoQueTieneUnEje { Centros = 3 }).SePuede);
        Assert.True(ReglasEjesAnaliticos.SePuedeBorrar("2", new LoQueTieneUnEje()).SePuede);
    }

    // ANA-06: gana la primera regla por orden que encaja en el eje, y una regla tapada por otra se detecta.
    [Fact]
    public void GanaLaPrimeraReglaQueEncajaEnSuEje()
    {
        var reglas = new List<ReglaDeImputacion>
        {
            new() { IdRegla = 1, Orden = 20, Que = QueMiraLaRegla.Cuenta, Valor = "6000", CodEje = "1", CodCentro = "ALM" },
            new() { IdRegla = 2, Orden = 10, Que = QueMiraLaRegla.Cuenta, Valor = "600", CodEje = "1", CodCentro = "TAL",
                    OtrosDestinos = [new DestinoDeLaRegla { CodEje = "2", CodCentro = "OBRA1" }] },
        };
        var datos = new LoQueSeSabeParaLasReglas { Cuenta = "6000001" };
        Assert.Equal("TAL", ReglasImputacionAutomatica.LaQueGana(reglas, datos, "1")!.CodCentro);
        Assert.Equal("OBRA1", ReglasImputacionAutomatica.LaQueGana(reglas, datos, "2")!.CodCentro);
        Assert.Null(ReglasImputacionAutomatica.LaQueGana(reglas, new LoQueSeSabeParaLasReglas { Cuenta = "7000001" }, "1"));

        var tapadas = ReglasImputacionAutomatica.LasQueNuncaSeVanAAplicar(reglas, "1");
        Assert.Equal(1, Assert.Single(tapadas).Tapada.IdRegla);
    }

    // ANA-05: al repartir con una plantilla, los céntimos que sobran van al trozo mayor y el total cuadra.
    [Fact]
    public void ElRepartoCuadraAlCentimo()
    {
        var lineas = new List<LineaDeReparto>
        {
            new() { CodEje = "1", CodCentro = "A", Porcentaje = 33.33m },
            new() { CodEje = "1", CodCentro = "B", Porcentaje = 33.33m },
            new() { CodEje = "1", CodCentro = "C", Porcentaje = 33.34m },
        };
        var trozos = ReglasAnalitica.Repartir(100.01m, lineas, OrigenDeLaImputacion.Plantilla);
        Assert.Equal(100.01m, trozos.Sum(t => t.Importe));
        Assert.All(trozos, t => Assert.Equal(OrigenDeLaImputacion.Plantilla, t.Origen));
    }

    // ANA-04: un grupo cuyo grupo padre ya no está sigue saliendo en el informe por grupos, con sus centros.
    [Fact]
    public void UnGrupoSinSuPadreNoPierdeSusCentrosEnElInforme()
    {
        var lineas = new List<LineaDeResultado>
        {
            new() { CodCentro = "TIENDA1", Nombre = "Tienda 1", CodGrupo = "TIENDAS", Ingresos = 1000m, Gastos = 400m },
            new() { CodCentro = "LIMPIEZA", Nombre = "Limpieza", Gastos = 100m },
        };
        var grupos = new List<GrupoDeCentros> { new() { CodGrupo = "TIENDAS", Nombre = "Tiendas", GrupoPadre = "ZONAS" } };

        var informe = ReglasInformesDeAnalitica.ConSubtotalesPorGrupo(lineas, grupos);
        Assert.Contains(informe, l => !l.EsSubtotal && l.CodCentro == "TIENDA1");
        Assert.Equal(500m, ReglasInformesDeAnalitica.ElTotal(informe).Resultado);
    }
}
