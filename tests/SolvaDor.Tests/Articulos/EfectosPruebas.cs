// Estas pruebas esperan a que entren en la compilación las clases de las que tiran (AccessConciliacionBancariaRepository,
// EfectosViewModel, GeneracionRecibosAlFacturarService, ArticulosViewModel, AccessMateriasPrimasRepository), que a su vez
// esperan a AccessAsientoRepository, AccessInmovilizadoRepository y AccessAnaliticaRepository (Contabilidad) y a
// AccessClienteRepository y AccessProveedorRepository (Clientes). Cuando entren, se quita este #if.
using SolvaDor.Modules.Cartera.Models;
using SolvaDor.Modules.Cartera.Repositories;
using SolvaDor.Modules.Cartera.Services;
using SolvaDor.Modules.Cartera.ViewModels;
using SolvaDor.Modules.Contabilidad.Models;
using SolvaDor.Modules.Contabilidad.Repositories;
using SolvaDor.Shared.Data;
using SolvaDor.Tests.Comun;
using Xunit;

namespace SolvaDor.Tests.Articulos;

/// <summary>
/// Efectos de la empresa de demostración con EfectosViewModel (el de EfectosWindow): buscar y
/// modificar (CAR-01), asentar el cobro (CAR-02) y cobrar las facturas de un cliente desde su ficha (CAR-03).
/// </summary>
[Collection(EmpresaDemo.Coleccion)]
public class EfectosPruebas
{
    public EfectosPruebas(EmpresaDemo _) { }

    private static EfectosViewModel Ventas(List<string> avisos)
    {
        var vm = new EfectosViewModel(true);
        vm.SolicitarMensaje += (_, m) => avisos.Add(m);
        vm.FechaDesde = new DateTime(2000, 1, 1);
        vm.FechaHasta = DateTime.Today.AddYears(5);
        vm.EstadoImpresionTodos = true;
        vm.BuscarCommand.Execute(null);
        return vm;
    }

    [Fact]
    public void Busca_los_pendientes_y_asienta_el_cobro_de_uno()
    {
        var avisos = new List<string>();
        var vm = Ventas(avisos);
        Assert.True(vm.Recibos.Count > 1);
        Assert.All(vm.Recibos, r => Assert.False(r.Contabilizado));

        // Modificar sin marcar ninguno, con varios en la rejilla: el aviso del programa.
        vm.ModificarCommand.Execute(null);
        Assert.Equal("Selecciona un único recibo para modificarlo.", avisos.Last());

        var recibo = vm.Recibos[0];
        recibo.Seleccionado = true;
        // Sin cuenta de banco no se asienta.
        vm.AsentarCommand.Execute(null);
        Assert.StartsWith("Indica primero la Cuenta Banco", avisos.Last());

        vm.CodCuentaBanco = "5720000000";
        vm.AsientoPorRecibo = true;
        vm.AsentarCommand.Execute(null);

        var asentado = new AccessReciboRepository()
            .Buscar(true, new EfectosFiltro { CodTercero = recibo.CodTercero, EstadoCobroPago = 1, EstadoImpresion = 2 })
            .Single(r => r.Seccion == recibo.Seccion && r.NumFactura == recibo.NumFactura && r.NumRecibo == recibo.NumRecibo);
        Assert.NotNull(asentado.Asiento);
    }

    /// <summary>CAR-02: un asiento que no se puede borrar (su analítica cae en un mes bloqueado) deja sus
    /// recibos contabilizados y se dice; desbloqueado el mes, se deshace.</summary>
    [Fact]
    public void Deshacer_un_asiento_que_no_se_puede_borrar_deja_sus_recibos_contabilizados()
    {
        var avisos = new List<string>();
        var vm = Ventas(avisos);
        var recibo = vm.Recibos[0];
        recibo.Seleccionado = true;
        vm.CodCuentaBanco = "5720000000";
        vm.FechaAsientoORemesa = new DateTime(2022, 1, 10);
        vm.AsentarCommand.Execute(null);
        vm.EstadoCobroTodos = true;
        vm.BuscarCommand.Execute(null);
        ReciboDocumento ElRecibo() => vm.Recibos.Single(r => r.Seccion == recibo.Seccion && r.NumFactura == recibo.NumFactura && r.NumRecibo == recibo.NumRecibo && r.CodTercero == recibo.CodTercero);

        // En Asientos se le añade la comisión del banco con su centro de coste, y luego se bloquea ese mes.
        var asentado = ElRecibo();
        var cabecera = new AsientoCabecera { FechaAsiento = asentado.FechaAsiento!.Value, Asiento = asentado.Asiento!.Value, Seccion = asentado.Seccion, Tipo = "" };
        var asientos = new AccessAsientoRepository();
        var apuntes = asientos.ObtenerApuntes(cabecera.FechaAsiento, cabecera.Asiento, cabecera.Seccion);
        apuntes.Add(new ApunteLinea { CodCuenta = "6260000000", Descripcion = "Comisión", CantidadD = 1m, CentroCoste = "ALMACEN" });
        apuntes.Add(new ApunteLinea { CodCuenta = "5720000000", Descripcion = "Comisión", CantidadH = 1m });
        asientos.GuardarAsiento(cabecera, apuntes, false, cabecera.FechaAsiento, cabecera.Asiento, cabecera.Seccion);
        var analitica = new AccessAnaliticaRepository();
        analitica.BloquearHasta(new DateTime(2022, 1, 1));
        vm.SolicitarConfirmacion += (_, c) => c.Confirmar();
        try
        {
            ElRecibo().Seleccionado = true;
            vm.DeshacerCommand.Execute(null);
            Assert.True(ElRecibo().Contabilizado);
            Assert.StartsWith("No se han podido eliminar", avisos.Last());
        }
        finally { analitica.BloquearHasta(null); }

        ElRecibo().Seleccionado = true;
        vm.DeshacerCommand.Execute(null);
        Assert.False(ElRecibo().Contabilizado);
    }

    [Fact]
    public void Cobra_las_facturas_marcadas_de_un_cliente()
    {
        var pendiente = new AccessReciboRepository()
            .Buscar(true, new EfectosFiltro { EstadoCobroPago = 0, EstadoImpresion = 2 })
            .First(r => r.Importe > 0);

        var vm = new EfectosViewModel(pendiente.CodTercero, pendiente.NombreF, [(pendiente.Seccion, pendiente.NumFactura)], true);
        Assert.True(vm.EsModoReciboDirecto);
        vm.CargarReciboDirecto();

        Assert.Contains(vm.Recibos, r => r.NumFactura == pendiente.NumFactura && r.NumRecibo == pendiente.NumRecibo);
        Assert.All(vm.Recibos, r => Assert.Equal(pendiente.NumFactura, r.NumFactura));
    }
}

/// <summary>CAR-05: los recibos que se generan al facturar, repartidos según la forma de pago.</summary>
[Collection(EmpresaDemo.Coleccion)]
public class RecibosAlFacturarPruebas
{
    public RecibosAlFacturarPruebas(EmpresaDemo _) { }

    [Fact]
    public async Task Una_factura_a_tres_plazos_da_tres_recibos_que_suman_el_total()
    {
        string numFactura = "9" + Random.Shared.Next(10000000, 99999999).ToString(System.Globalization.CultureInfo.InvariantCulture);
        string codCliente;
        using (var cn = SolvaDor.Shared.Services.AppSession.CrearConexionEmpresa())
        {
            cn.Open();
            using var cmd = cn.CreateCommand();
            cmd.CommandText = "SELECT \"CodCliente\" FROM \"Clientes\" ORDER BY 1";
            codCliente = Convert.ToString(cmd.ExecuteScalar())!.Trim();
            cmd.CommandText = "INSERT INTO \"VenFacturas\" (\"Seccion\", \"NumFactura\", \"CodCliente\", \"FechaFactura\", \"Total\", \"CodTipoPago\", \"CodMoneda\", \"Cambio\") " +
                              $"VALUES ('0', {numFactura}, '{codCliente}', DATE '2026-03-01', 300.01, '07', 'EUR', 1)";
            cmd.ExecuteNonQuery();
        }

        string? aviso = await new GeneracionRecibosAlFacturarService().GenerarRecibosFacturaClienteAsync(codCliente, "0", numFactura);

        Assert.True(aviso is null, aviso);
        var recibos = new AccessReciboRepository()
            .Buscar(true, new EfectosFiltro { CodTercero = codCliente, EstadoCobroPago = 2, EstadoImpresion = 2 })
            .Where(r => r.NumFactura == numFactura).OrderBy(r => r.NumRecibo).ToList();
        Assert.Equal(3, recibos.Count);
        Assert.Equal(300.01m, recibos.Sum(r => r.Importe));
        // A 30, 60 y 90 días (movidos a los días de pago del cliente, si los tiene): cada uno después del anterior.
        var vencimientos = recibos.Select(r => r.FechaVencimiento!.Value.Date).ToList();
        Assert.True(vencimientos[0] > new DateTime(2026, 3, 1) && vencimientos[0] < vencimientos[1] && vencimientos[1] < vencimientos[2]);
    }

    /// <summary>Un día de pago 29 que ya ha pasado en enero vence a final de febrero, no en marzo.</summary>
    [Fact]
    public async Task El_dia_de_pago_29_pasado_en_enero_vence_el_ultimo_dia_de_febrero()
    {
        string numFactura = "9" + Random.Shared.Next(10000000, 99999999).ToString(System.Globalization.CultureInfo.InvariantCulture);
        using var cn = SolvaDor.Shared.Services.AppSession.CrearConexionEmpresa();
        cn.Open();
        using var cmd = cn.CreateCommand();
        cmd.CommandText = "SELECT \"CodCliente\", \"Dia1Pago\", \"Dia2Pago\" FROM \"Clientes\" ORDER BY 1";
        string codCliente;
        object dia1, dia2;
        using (var rd = cmd.ExecuteReader())
        {
            rd.Read();
            codCliente = Convert.ToString(rd[0])!.Trim();
            dia1 = rd[1];
            dia2 = rd[2];
        }
        void DiasDePago(object d1, object d2)
        {
            using var upd = cn.CreateCommand();
            upd.CommandText = $"UPDATE \"Clientes\" SET \"Dia1Pago\" = {DbEngineHelper.Placeholder(1)}, \"Dia2Pago\" = {DbEngineHelper.Placeholder(2)} WHERE \"CodCliente\" = {DbEngineHelper.Placeholder(3)}";
            DbEngineHelper.AgregarParametro(upd, DbEngineHelper.NombreParametro(1), d1);
            DbEngineHelper.AgregarParametro(upd, DbEngineHelper.NombreParametro(2), d2);
            DbEngineHelper.AgregarParametro(upd, DbEngineHelper.NombreParametro(3), codCliente);
            upd.ExecuteNonQuery();
        }
        DiasDePago(29, 0);
        try
        {
            cmd.CommandText = "INSERT INTO \"VenFacturas\" (\"Seccion\", \"NumFactura\", \"CodCliente\", \"FechaFactura\", \"Total\", \"CodTipoPago\", \"CodMoneda\", \"Cambio\") " +
                              $"VALUES ('0', {numFactura}, '{codCliente}', DATE '2027-01-30', 100, '01', 'EUR', 1)";
            cmd.ExecuteNonQuery();

            string? aviso = await new GeneracionRecibosAlFacturarService().GenerarRecibosFacturaClienteAsync(codCliente, "0", numFactura);

            Assert.True(aviso is null, aviso);
            var recibo = new AccessReciboRepository()
                .Buscar(true, new EfectosFiltro { CodTercero = codCliente, EstadoCobroPago = 2, EstadoImpresion = 2 })
                .Single(r => r.NumFactura == numFactura);
            Assert.Equal(new DateTime(2027, 2, 28), recibo.FechaVencimiento!.Value.Date);
        }
        finally
        {
            DiasDePago(dia1, dia2);
        }
    }
}
