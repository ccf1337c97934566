// Estas pruebas esperan a que entren en la compilación las clases de las que tiran (AccessConciliacionBancariaRepository,
// EfectosViewModel, GeneracionRecibosAlFacturarService, ArticulosViewModel, AccessMateriasPrimasRepository), que a su vez
// esperan a AccessAsientoRepository, AccessInmovilizadoRepository y AccessAnaliticaRepository (Contabilidad) y a
// AccessClienteRepository y AccessProveedorRepository (Clientes). Cuando entren, se quita este #if.
using System.Data.Common;
using SolvaDor.Modules.Bancos.Models;
using SolvaDor.Modules.Bancos.Repositories;
using SolvaDor.Modules.Bancos.Services;
using SolvaDor.Modules.Cartera.Models;
using SolvaDor.Modules.Cartera.Repositories;
using SolvaDor.Shared.Data;
using SolvaDor.Shared.Services;
using SolvaDor.Tests.Comun;
using Xunit;

namespace SolvaDor.Tests.Articulos;

/// <summary>
/// Conciliación bancaria de la empresa de demostración (la cuenta corriente 5720000000 que siembra):
/// cuentas propias (BAN-01), importar el extracto de demostración (BAN-02) y conciliar solo (BAN-03)
/// con un alias (BAN-06) y una regla (BAN-07), y dividir un movimiento (BAN-05).
/// </summary>
[Collection(EmpresaDemo.Coleccion)]
public class BancosPruebas
{
    private const string Cuenta = "5720000000";
    private readonly EmpresaDemo _demo;

    public BancosPruebas(EmpresaDemo demo) => _demo = demo;

    [Fact]
    public void Cuenta_propia_fuera_de_tesoreria_da_el_aviso_del_programa()
    {
        var repositorio = new AccessConciliacionBancariaRepository();
        Assert.Contains(repositorio.ObtenerCuentasBanco(), c => c.CodCuentaBanco == Cuenta);
        var error = Assert.Throws<InvalidOperationException>(() =>
            repositorio.GuardarCuentaBanco(new CuentaBancoPropia { CodCuentaBanco = "4300000001", Descripcion = "No es un banco" }, esNueva: true));
        Assert.Contains("572", error.Message);
    }

    [Fact]
    public void Importa_el_extracto_de_demostracion_y_concilia_solo_por_alias_y_por_regla()
    {
        var repositorio = new AccessConciliacionBancariaRepository();
        string marca = Guid.NewGuid().ToString("N")[..8].ToUpperInvariant();

        // Un recibo pendiente de un cliente, al que el banco llama por un alias.
        var recibo = new AccessReciboRepository().Buscar(true, new EfectosFiltro { EstadoCobroPago = 0, EstadoImpresion = 2 })
            .First(r => r.Importe > 0);
        repositorio.GuardarAlias(new AliasConciliacion { PatronConcepto = "ALIAS" + marca, EsCliente = true, CodTercero = recibo.CodTercero, NombreTercero = recibo.NombreF, Activa = true });
        string cuentaGasto = PrimeraSubcuenta("6");
        repositorio.GuardarRegla(new ReglaConciliacion { PatronConcepto = "REGLA" + marca, TipoMovimiento = "Gasto", CodCuenta = cuentaGasto, ConciliarAutomatico = true, Activa = true });

        // El extracto que la siembra de la demostración deja en la carpeta de la empresa.
        string ruta = Path.Combine(_demo.Empresa.PathFicheros, "Extracto_demostracion_para_importar.csv");
        var extracto = ExtractoImportService.LeerArchivo(ruta);
        var movimientos = ExtractoImportService.ConvertirFilas(extracto, ExtractoImportService.AutoDetectarColumnas(extracto.Cabeceras), Cuenta);
        DateTime hoy = DateTime.Today;
        movimientos.Add(Movimiento(hoy, "TRANSFERENCIA ALIAS" + marca, recibo.Importe, marca + "A"));
        movimientos.Add(Movimiento(hoy, "CARGO REGLA" + marca, -37.40m, marca + "R"));

        var importacion = repositorio.ImportarMovimientos(Cuenta, movimientos);
        Assert.Equal(movimientos.Count, importacion.Nuevos + importacion.Duplicados.Count);
        // Las líneas repetidas se reconocen por su huella y no entran dos veces.
        Assert.Equal(0, repositorio.ImportarMovimientos(Cuenta, movimientos).Nuevos);

        int resueltos = repositorio.ConciliarAutomatico(Cuenta, hoy, hoy, Cuenta);

        var deHoy = repositorio.ObtenerMovimientos(Cuenta, hoy, hoy);
        var porAlias = deHoy.Single(m => m.Referencia == marca + "A");
        var porRegla = deHoy.Single(m => m.Referencia == marca + "R");
        Assert.True(resueltos >= 2);
        Assert.Equal(EstadoConciliacion.Conciliado, porAlias.Estado);
        Assert.NotNull(porAlias.Asiento);
        Assert.Equal(recibo.CodTercero, porAlias.CodTercero);
        Assert.NotEqual(EstadoConciliacion.PendienteIdentificar, porRegla.Estado);
        Assert.NotNull(porRegla.Asiento);
    }

    [Fact]
    public void Divide_un_cargo_en_dos_pagos_pendientes_de_identificar()
    {
        var repositorio = new AccessConciliacionBancariaRepository();
        string marca = Guid.NewGuid().ToString("N")[..8].ToUpperInvariant();
        DateTime dia = DateTime.Today.AddDays(-1);
        repositorio.ImportarMovimientos(Cuenta, [Movimiento(dia, "TARJETA " + marca, -100m, marca)]);
        var cargo = repositorio.ObtenerMovimientos(Cuenta, dia, dia).Single(m => m.Referencia == marca);

        repositorio.DividirMovimiento(cargo, Cuenta, ["60,00", "40,00"], null, ["Gasolinera", null]);

        var delDia = repositorio.ObtenerMovimientos(Cuenta, dia, dia);
        Assert.Equal(EstadoConciliacion.Dividido, delDia.Single(m => m.CodMovimiento == cargo.CodMovimiento).Estado);
        var pagos = delDia.Where(m => m.MovimientoOrigen == cargo.CodMovimiento).OrderBy(m => m.Importe).ToList();
        Assert.Equal([-60m, -40m], pagos.Select(p => p.Importe));
        Assert.All(pagos, p => Assert.Equal(EstadoConciliacion.PendienteIdentificar, p.Estado));
        // Un pago que ya sale de un reparto no se vuelve a dividir.
        Assert.Throws<InvalidOperationException>(() => repositorio.DividirMovimiento(pagos[0], Cuenta, ["30", "30"], null, [null, null]));
    }

    private static string PrimeraSubcuenta(string grupo)
    {
        using DbConnection cn = AppSession.CrearConexionEmpresa();
        cn.Open();
        using var cmd = cn.CreateCommand();
        cmd.CommandText = $"SELECT {DbEngineHelper.Comillas("CodCuenta")} FROM {DbEngineHelper.Comillas("SubCuentas08")} WHERE {DbEngineHelper.Comillas("CodCuenta")} LIKE '{grupo}%' ORDER BY 1";
        return Convert.ToString(cmd.ExecuteScalar())!.Trim();
    }

    private static MovimientoBancario Movimiento(DateTime fecha, string concepto, decimal importe, string referencia) => new()
    {
        CodCuentaBanco = Cuenta,
        FechaMov = fecha,
        Concepto = concepto,
        Importe = importe,
        Referencia = referencia,
        FechaImportacion = DateTime.Today,
        HashLinea = ExtractoImportService.CalcularHash(Cuenta, fecha, concepto, importe, referencia)
    };
}
