// Estas pruebas esperan a que entren en la compilación las clases de las que tiran (AccessConciliacionBancariaRepository,
// EfectosViewModel, GeneracionRecibosAlFacturarService, ArticulosViewModel, AccessMateriasPrimasRepository), que a su vez
// esperan a AccessAsientoRepository, AccessInmovilizadoRepository y AccessAnaliticaRepository (Contabilidad) y a
// AccessClienteRepository y AccessProveedorRepository (Clientes). Cuando entren, se quita este #if.
using System.Data.Common;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using SolvaDor.Modules.Bancos.Models;
using SolvaDor.Modules.Bancos.Repositories;
using SolvaDor.Modules.Bancos.Services;
using SolvaDor.Modules.Bancos.Views;
using SolvaDor.Modules.Cartera.Models;
using SolvaDor.Modules.Cartera.Repositories;
using SolvaDor.Modules.Contabilidad.Models;
using SolvaDor.Modules.Contabilidad.Repositories;
using SolvaDor.Shared.Controls;
using SolvaDor.Shared.Data;
using SolvaDor.Shared.Services;
using SolvaDor.Tests.Comun;
using Xunit;

namespace SolvaDor.Tests.Articulos;

/// <summary>
/// Conciliación bancaria de la empresa de demostración (la cuenta corriente 5720000000 que siembra):
/// cuentas propias (BAN-01), importar el extracto de demostración (BAN-02) y conciliar solo (BAN-03)
/// con un alias (BAN-06) y una regla (BAN-07), conciliar a mano con un recibo (BAN-04) y dividir un movimiento (BAN-05).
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

    /// <summary>BAN-04: un cobro del banco se concilia a mano, desde su ventana, con el recibo pendiente del cliente.</summary>
    [AvaloniaFact]
    public async Task Concilia_a_mano_un_cobro_con_el_recibo_pendiente_del_cliente()
    {
        var recibos = new AccessReciboRepository();
        var repositorio = new AccessConciliacionBancariaRepository();
        string marca = Guid.NewGuid().ToString("N")[..8].ToUpperInvariant();
        DateTime dia = DateTime.Today.AddDays(-2);
        // Un recibo propio, de céntimos (solo salen los que no pasan del importe del banco), de un cliente de la demostración.
        string cliente = recibos.Buscar(true, new EfectosFiltro { EstadoCobroPago = 0, EstadoImpresion = 2 }).First(r => r.Importe > 0).CodTercero;
        recibos.InsertarRecibosFactura(true, [new ReciboDocumento { CodTercero = cliente, NumFactura = "B4" + marca, NumRecibo = 1, Importe = 0.37m, FechaEmision = dia, FechaVencimiento = dia, CodMoneda = "EUR" }], manual: true);
        repositorio.ImportarMovimientos(Cuenta, [Movimiento(dia, "INGRESO " + marca, 0.37m, marca)]);

        var ventana = new ConciliacionBancariaWindow();
        ventana.Show();
        await Esperar();
        var controles = ventana.GetLogicalDescendants();
        controles.OfType<TextBox>().First(t => t.PlaceholderText == "texto a buscar...").Text = marca;
        await Esperar();
        // El usuario pulsa en la fila del movimiento y elige "Buscar factura existente".
        var movimientos = controles.OfType<DataGrid>().First();
        movimientos.RaiseEvent(new KeyEventArgs { RoutedEvent = InputElement.KeyDownEvent, Key = Key.None });
        movimientos.SelectedIndex = 0;
        controles.OfType<ComboBox>().First(c => c.ItemsSource is string[] { Length: 10 }).SelectedIndex = 1;

        var buscar = ventana.GetLogicalDescendants().OfType<Button>().Single(b => Equals(b.Content, "Buscar recibos pendientes"));
        var panel = (StackPanel)buscar.Parent!;
        panel.Children.OfType<LookupBox>().Single().Code = cliente;
        buscar.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        var candidatos = panel.Children.OfType<DataGrid>().Single();
        candidatos.SelectedItem = candidatos.ItemsSource!.Cast<object>()
            .Single(f => ((ReciboDocumento)f.GetType().GetProperty("Recibo")!.GetValue(f)!).NumFactura == "B4" + marca);
        panel.Children.OfType<Button>().Single(b => Equals(b.Content, "Conciliar con el seleccionado")).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        ventana.Close();

        var movimiento = repositorio.ObtenerMovimientos(Cuenta, dia, dia).Single(m => m.Referencia == marca);
        Assert.Equal(EstadoConciliacion.Conciliado, movimiento.Estado);
        Assert.Equal("B4" + marca, movimiento.NumFactura);
        // El recibo queda cobrado (contabilizado) con el mismo asiento que el movimiento.
        var cobrado = recibos.Buscar(true, new EfectosFiltro { CodTercero = cliente, EstadoCobroPago = 1, EstadoImpresion = 2 }).Single(r => r.NumFactura == "B4" + marca);
        Assert.Equal(movimiento.Asiento, cobrado.Asiento);
    }

    /// <summary>BAN-04: deshacer una conciliación cuyo asiento no se puede borrar (su analítica cae en un mes
    /// bloqueado) da el error y deja el recibo contabilizado.</summary>
    [Fact]
    public void Deshacer_una_conciliacion_cuyo_asiento_no_se_puede_borrar_deja_el_recibo_contabilizado()
    {
        var recibos = new AccessReciboRepository();
        var repositorio = new AccessConciliacionBancariaRepository();
        string marca = Guid.NewGuid().ToString("N")[..8].ToUpperInvariant();
        DateTime dia = new(2022, 1, 12);
        string cliente = recibos.Buscar(true, new EfectosFiltro { EstadoCobroPago = 0, EstadoImpresion = 2 }).First(r => r.Importe > 0).CodTercero;
        recibos.InsertarRecibosFactura(true, [new ReciboDocumento { CodTercero = cliente, NumFactura = "D6" + marca, NumRecibo = 1, Importe = 0.26m, FechaEmision = dia, FechaVencimiento = dia, CodMoneda = "EUR" }], manual: true);
        var filtro = new EfectosFiltro { CodTercero = cliente, EstadoCobroPago = 2, EstadoImpresion = 2 };
        ReciboDocumento ElRecibo() => recibos.Buscar(true, filtro).Single(r => r.NumFactura == "D6" + marca);
        repositorio.ImportarMovimientos(Cuenta, [Movimiento(dia, "INGRESO " + marca, 0.26m, marca)]);
        repositorio.ConciliarConRecibo(repositorio.ObtenerMovimientos(Cuenta, dia, dia).Single(m => m.Referencia == marca), true, ElRecibo(), Cuenta, null, null);
        var conciliado = repositorio.ObtenerMovimientos(Cuenta, dia, dia).Single(m => m.Referencia == marca);

        // En Asientos se le añade la comisión del banco con su centro de coste, y luego se bloquea ese mes.
        var cabecera = new AsientoCabecera { FechaAsiento = dia, Asiento = conciliado.Asiento!.Value, Seccion = conciliado.SeccionAsiento, Tipo = "" };
        var asientos = new AccessAsientoRepository();
        var apuntes = asientos.ObtenerApuntes(dia, cabecera.Asiento, cabecera.Seccion);
        apuntes.Add(new ApunteLinea { CodCuenta = "6260000000", Descripcion = "Comisión", CantidadD = 1m, CentroCoste = "ALMACEN" });
        apuntes.Add(new ApunteLinea { CodCuenta = Cuenta, Descripcion = "Comisión", CantidadH = 1m });
        asientos.GuardarAsiento(cabecera, apuntes, false, dia, cabecera.Asiento, cabecera.Seccion);
        var analitica = new AccessAnaliticaRepository();
        analitica.BloquearHasta(new DateTime(2022, 1, 1));
        try
        {
            Assert.ThrowsAny<Exception>(() => repositorio.DeshacerConciliacion(conciliado));
            Assert.True(ElRecibo().Contabilizado);
        }
        finally { analitica.BloquearHasta(null); }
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

    private static async Task Esperar()
    {
        for (int i = 0; i < 10; i++) { Dispatcher.UIThread.RunJobs(); await Task.Delay(20); }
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
